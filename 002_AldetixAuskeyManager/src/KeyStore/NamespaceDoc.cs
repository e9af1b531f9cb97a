/*
 * Declares an empty internal class; nothing here holds state or runs.
 */
namespace Aldetix.AuskeyManager.KeyStore
{
    class NamespaceDoc
    {
    }
}
