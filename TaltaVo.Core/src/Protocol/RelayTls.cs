using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// How the relay's TLS certificate is trusted: a pinned leaf fingerprint when the build carries
/// one; else a chain that ends at the pinned private root; else trust on first use, where the
/// first fingerprint seen is stored and only that one is accepted later.
/// </summary>
public static class RelayTls
{
    public static string PinnedFingerprint { get; set; } = "";
    public static X509Certificate2? PinnedRoot { get; set; }
    public static Func<string>? LoadStored { get; set; }
    public static Action<string>? SaveStored { get; set; }

    /// <summary>SHA-256 of the certificate, upper-case hex.</summary>
    public static string Fingerprint(X509Certificate cert) => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>The fingerprint in pairs, "AB:CD:...", for people to compare.</summary>
    public static string Pretty(string fp) =>
        string.Join(":", Enumerable.Range(0, fp.Length / 2).Select(i => fp.Substring(i * 2, 2))).ToUpperInvariant();

    /// <summary>A RemoteCertificateValidationCallback for the relay connection.</summary>
    public static bool Validate(object sender, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        if (cert is null) return false;
        var fp = Fingerprint(cert);
        if (PinnedFingerprint.Length > 0) return string.Equals(fp, PinnedFingerprint, StringComparison.OrdinalIgnoreCase);
        if (PinnedRoot is not null)
        {
            using var custom = new X509Chain();
            custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            custom.ChainPolicy.CustomTrustStore.Add(PinnedRoot);
            custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return custom.Build(cert as X509Certificate2 ?? new X509Certificate2(cert));
        }
        var stored = LoadStored?.Invoke() ?? "";
        if (stored.Length == 0)
        {
            SaveStored?.Invoke(fp);
            return true;
        }
        return string.Equals(fp, stored, StringComparison.OrdinalIgnoreCase);
    }
}
