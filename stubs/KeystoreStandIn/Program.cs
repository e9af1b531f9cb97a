// Command line of the stand-in for the keystore issuing and renewal service (see RenewalServer.cs):
//   KeystoreStandIn issue <state-folder> <keystore-file> <password> <months> <abn> <legal-name> <given-names> <family-name> <person-id> <device-name>
//   KeystoreStandIn serve <state-folder> <port>
// The CA is kept in the state folder, made there on first use; its ca.pem is what the STS
// stand-in is given to trust. Port 0 takes a free port; the line printed names the address.
using KeystoreStandIn;

if (args.Length == 11 && args[0] == "issue")
{
    KeystoreIssuer.Issue(CertificateAuthority.Open(args[1]), args[2], args[3], int.Parse(args[4]), args[5], args[6], args[7], args[8], args[9], args[10]);
    Console.WriteLine("Keystore written to " + args[2]);
    return 0;
}
if (args.Length == 3 && args[0] == "serve")
{
    await using RenewalServer server = await RenewalServer.StartAsync(CertificateAuthority.Open(args[1]), int.Parse(args[2]));
    Console.WriteLine($"Renewal stand-in listening on http://127.0.0.1:{server.Port}/");
    await server.WaitForShutdownAsync();
    return 0;
}
Console.Error.WriteLine("usage: KeystoreStandIn issue <state-folder> <keystore-file> <password> <months> <abn> <legal-name> <given-names> <family-name> <person-id> <device-name>");
Console.Error.WriteLine("       KeystoreStandIn serve <state-folder> <port>");
return 2;
