// Starts the STS stand-in (see StsServer.cs), a stand-in for the VANguard STS:
//   StsStandIn <port> <trusted-ca.pem>
// Port 0 takes a free port; the line it prints names the address it listens on.
using StsStandIn;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: StsStandIn <port> <trusted-ca.pem>");
    return 2;
}
await using StsServer server = await StsServer.StartAsync(int.Parse(args[0]), args[1]);
Console.WriteLine($"STS stand-in listening on https://localhost:{server.Port}/");
await server.WaitForShutdownAsync();
return 0;
