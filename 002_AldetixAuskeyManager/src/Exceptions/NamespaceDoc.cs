namespace Aldetix.AuskeyManager.Exceptions
{
    /// <summary>
    /// Exceptions raised by the key manager.
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
