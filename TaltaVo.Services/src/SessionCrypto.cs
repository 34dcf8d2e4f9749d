using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TaltaVo.Services;

/// <summary>
/// End-to-end TLS between viewer and host, each with its own device certificate. The relay only
/// carries the bytes. A device's key is the SHA-256 fingerprint of its certificate; the viewer
/// pins the host's key per ID (AppSettings.HostKeys, a comma list of up to three), the host keeps
/// trusted viewers' keys.
/// </summary>
public static class SessionCrypto
{
    /// <summary>ALPN of a files-only connection; a full session offers Session.</summary>
    public static readonly SslApplicationProtocol AlpnFiles = new("taltavo-files");
    public static readonly SslApplicationProtocol AlpnSession = new("taltavo");

    const string KeyFile = "device.pfx";
    static readonly ConcurrentDictionary<string, X509Certificate2> Loaded = new(StringComparer.Ordinal);

    /// <summary>SHA-256 of the certificate, 64 upper-case hex digits.</summary>
    public static string Fingerprint(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.RawData));

    /// <summary>This device's certificate, with its private key, from DataDir; made on first use.</summary>
    public static X509Certificate2 DeviceCertificate() => CertificateIn(HlxPaths.DataDir);

    /// <summary>
    /// The key that sessions to this device see: the machine folder's when the service shares this
    /// device, else this user's.
    /// </summary>
    public static string HostFingerprint()
    {
        try
        {
            if (File.Exists(Path.Combine(HlxPaths.MachineDir, KeyFile))) return Fingerprint(CertificateIn(HlxPaths.MachineDir));
        }
        catch { }
        return Fingerprint(DeviceCertificate());
    }

    static X509Certificate2 CertificateIn(string dir) => Loaded.GetOrAdd(Path.GetFullPath(dir), d =>
    {
        var file = Path.Combine(d, KeyFile);
        if (File.Exists(file))
        {
            try { return X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.Exportable); }
            catch { /* unreadable: a new key replaces it below */ }
        }
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=TaltaVo device", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));
        var pfx = made.Export(X509ContentType.Pkcs12);
        Directory.CreateDirectory(d);
        File.WriteAllBytes(file, pfx);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
    });

    /// <summary>The user's device key, copied to the machine folder so the service keeps the same key.</summary>
    public static void CopyUserKeyToMachine(string? fromDir)
    {
        var src = Path.Combine(fromDir ?? HlxPaths.UserDir, KeyFile);
        var dst = Path.Combine(HlxPaths.MachineDir, KeyFile);
        if (!File.Exists(src) || File.Exists(dst)) return;
        Directory.CreateDirectory(HlxPaths.MachineDir);
        File.Copy(src, dst);
    }

    /// <summary>The keys of a kept comma list, newest first.</summary>
    public static List<string> KeysOf(string? list) =>
        (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>True when <paramref name="actual"/> is one of the expected keys; false when none is expected.</summary>
    public static bool KeyMatches(string expected, string actual)
    {
        var keys = KeysOf(expected);
        return keys.Any(k => string.Equals(k, actual, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Twelve digits both people can read out to compare a key: "1234 5678 9012".</summary>
    public static string SecurityCode(string key)
    {
        var h = SHA256.HashData(Encoding.ASCII.GetBytes((key ?? "").ToUpperInvariant()));
        return string.Join(" ", Enumerable.Range(0, 3).Select(i => ((h[i * 2] << 8 | h[i * 2 + 1]) % 10000).ToString("D4")));
    }

    /// <summary>The viewer's handshake: returns the secure stream and the host's key.</summary>
    public static async Task<(SslStream, string hostKey)> ViewerAsync(Stream transport, CancellationToken ct, bool filesOnly)
    {
        var cert = DeviceCertificate();
        var ssl = new SslStream(transport, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "taltavo",
                ClientCertificates = new X509CertificateCollection { cert },
                LocalCertificateSelectionCallback = (_, _, _, _, _) => cert,
                // The host's key is checked against the pinned one by the caller.
                RemoteCertificateValidationCallback = (_, c, _, _) => c is not null,
                ApplicationProtocols = [filesOnly ? AlpnFiles : AlpnSession],
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, ct).ConfigureAwait(false);
            using var host = new X509Certificate2(ssl.RemoteCertificate!);
            return (ssl, Fingerprint(host));
        }
        catch { ssl.Dispose(); throw; }
    }

    /// <summary>
    /// The host's handshake: the device certificate, the viewer's own certificate asked for.
    /// Returns the secure stream, the viewer's key ("" when it sent none) and whether it asked for
    /// a files-only connection.
    /// </summary>
    public static async Task<(SslStream Stream, string ViewerKey, bool FilesOnly)> HostAsync(Stream transport, CancellationToken ct)
    {
        var cert = DeviceCertificate();
        var ssl = new SslStream(transport, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = cert,
                ClientCertificateRequired = true,
                // Any certificate: it only names the viewer's key, which the host's rules judge.
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
                ApplicationProtocols = [AlpnSession, AlpnFiles],
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, ct).ConfigureAwait(false);
            string viewerKey = "";
            if (ssl.RemoteCertificate is { } rc) { using var v = new X509Certificate2(rc); viewerKey = Fingerprint(v); }
            return (ssl, viewerKey, ssl.NegotiatedApplicationProtocol == AlpnFiles);
        }
        catch { ssl.Dispose(); throw; }
    }
}
