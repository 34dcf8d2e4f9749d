// Stands in for the TaltaVo rendezvous relay, the maker's own service: runs RelayServer on this
// machine. `dotnet run --project stubs/relay -- --port N [--secret S]`, then settings.json
// "RelayHost":"127.0.0.1","RelayPort":N points TaltaVo at it; S is the account stand-in's --secret.
using System.Security.Cryptography.X509Certificates;
using TaltaVo.Core.Protocol;
using TaltaVo.Relay;

int at = Array.IndexOf(args, "--port");
int port = at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var p) ? p : 48811;
int secretAt = Array.IndexOf(args, "--secret");
var secret = secretAt >= 0 && secretAt + 1 < args.Length ? args[secretAt + 1] : null;

// The certificate is made on the first start and kept, so the fingerprint that TaltaVo trusted
// on first use stays the same across restarts.
var file = Path.Combine(AppContext.BaseDirectory, "relay-certificate.pfx");
X509Certificate2 cert;
if (File.Exists(file)) cert = X509CertificateLoader.LoadPkcs12FromFile(file, null);
else
{
    cert = RelayServer.MakeCertificate();
    File.WriteAllBytes(file, cert.Export(X509ContentType.Pkcs12));
}

var server = new RelayServer(port, cert) { Log = line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}"), AccountSecret = secret };
server.Start();
Console.WriteLine($"TaltaVo relay stand-in on port {server.Port} (TLS and UDP echo), certificate {RelayTls.Pretty(server.Fingerprint)}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
server.Stop();
