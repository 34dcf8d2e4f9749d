// Stands in for the maker's account server (sign-in, devices, team, updates): run it with
// `dotnet run --project stubs/account -- --port N [--data DIR] [--secret S]` and point the `server`
// field of account.json in the user folder at http://127.0.0.1:N. S signs the access tokens (32
// characters or more); the relay stand-in given the same S checks them.
using System.Runtime.InteropServices;
using TaltaVo.AccountStub;

int port = 0;
var data = "account-data";
string? secret = null;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--data") data = args[++i];
    else if (args[i] == "--secret") secret = args[++i];
}
var server = new AccountServer(data) { Secret = secret };
port = server.Start(port);
Console.WriteLine($"account stand-in on http://127.0.0.1:{port}, data in {Path.GetFullPath(data)}");
// Runs until Ctrl+C or SIGTERM.
using var stop = new ManualResetEventSlim();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => stop.Set());
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => stop.Set());
stop.Wait();
server.Stop();
