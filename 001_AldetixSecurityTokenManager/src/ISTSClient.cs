using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;

namespace Aldetix.SecurityTokenManager {
  /// <summary>
  /// Interface STSClient exposes the methods required to issue a security token from an STS. 
  /// </summary>
  public interface ISTSClient {
    /// <summary>
    /// Issues a security token from an STS.
    /// </summary>
    /// <param name="appliesTo">The target service to which the security token applies.</param>
    /// <param name="additionalClaims">
    /// The additional claims that must be included in the security token.
    /// </param>
    /// <param name="initiatingPartyCertificate">The certificate to use for wsse:BinarySecurityToken.</param>
    /// <returns>Returns the issued token.</returns>
    SecurityToken Issue(string appliesTo,
        string additionalClaims,
        X509Certificate2 initiatingPartyCertificate);
  }
}
