/*
 * An empty internal class with no members, state or behaviour.
 */
namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    class NamespaceDoc
    {
    }
}
