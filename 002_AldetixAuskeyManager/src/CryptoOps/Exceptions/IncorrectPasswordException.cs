using System;

namespace Aldetix.AuskeyManager.CryptoOps.Exceptions
{
    /// <summary>
    /// A private key did not decrypt under the password it was given. Thrown by the crypto
    /// operations; the keystore turns it into its own IncorrectPasswordException or a false result.
    /// </summary>
    internal class IncorrectPasswordException : Exception
    {
        public IncorrectPasswordException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
