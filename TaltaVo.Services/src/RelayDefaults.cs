using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

/// <summary>
/// The public relay fleet. One build carries every server and fails over
/// between them. The hosts are hardcoded rather than read from a config file
/// because the list only changes in a release and an installed file would go
/// stale.
/// </summary>
public static class RelayDefaults
{
    // The lead host.
    public const string Host = "203.0.113.10";
    public const int Port = 48811;

    /// <summary>
    /// Every box in the fleet, for clients that fail over. The first is `Host`
    /// above. Order is the starting preference; the last host that worked is
    /// tried first.
    /// </summary>
    public static readonly string[] Hosts = ["203.0.113.10", "203.0.113.20", "203.0.113.30"];

    // No retired hosts at present.
    public static readonly string[] RetiredHosts = [];

    // One TLS identity for the whole fleet, pinned by the leaf's fingerprint.
    // Read from the assembly's metadata.
    public static string CertFingerprint { get; } = typeof(RelayDefaults).Assembly
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .OfType<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "HlxRelayFingerprint")?.Value?.Trim() ?? "";

    // The private root that signs that leaf, pinned the same way.
    public static string RootCertificate { get; } = typeof(RelayDefaults).Assembly
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .OfType<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "HlxRelayRoot")?.Value?.Trim() ?? "";

    public static bool IsRetired(string host) =>
        !string.IsNullOrWhiteSpace(host)
        && RetiredHosts.Contains(host.Trim(), StringComparer.OrdinalIgnoreCase);

    public static List<(string Host, int Port)> Expand(string host, int port)
    {
        // A pinned (non-fleet) host keeps single-box behaviour. An empty,
        // retired or fleet host expands to the whole fleet, last-good first.
        var single = string.IsNullOrWhiteSpace(host) || IsRetired(host)
            || Hosts.Contains(host.Trim(), StringComparer.OrdinalIgnoreCase);
        // A host outside the fleet is returned alone, trimmed, and never fails over.
        if (!single) return [(host.Trim(), port)];

        var last = _settings?.RelayLastGood ?? "";
        return Hosts.OrderBy(h => string.Equals(h, last, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .Select(h => (h, port)).ToList();
    }

    public static void NoteGood(string host)
    {
        var s = _settings;
        // Only fleet hosts are remembered, so a pinned single host never becomes the failover
        // preference; nothing is stored before ConfigureTls has run.
        if (s == null || !Hosts.Contains(host, StringComparer.OrdinalIgnoreCase)) return;
        // Skips the save when the host is already remembered, so repeated successes don't rewrite
        // settings.
        if (s.RelayLastGood == host) return;
        s.RelayLastGood = host;
        // A failed save only loses the preference for the next start; the in-memory value still
        // applies.
        try { s.Save(); } catch { }
    }

    public static void ConfigureTls(AppSettings settings)
    {
        _settings = settings;
        RelayTls.PinnedFingerprint = CertFingerprint;
        // The root is loaded only once per process: later calls keep the certificate already
        // parsed, and an empty pin leaves root pinning off.
        if (RootCertificate.Length > 0 && RelayTls.PinnedRoot == null)
        {
            // Parse once at start-up, not per handshake. Pinning the root
            // lets the relay certificate be rotated without shipping a client
            // update.
            try { RelayTls.PinnedRoot = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(RootCertificate)); }
            catch { /* unparseable pin means no root pinning, not a crash */ }
        }
        // The callbacks capture this settings object, so fingerprints are read from and written to
        // the one passed here.
        RelayTls.LoadStored = () => settings.RelayFingerprint;
        RelayTls.SaveStored = fp =>
        {
            settings.RelayFingerprint = fp;
            try { settings.Save(); } catch { }
        };
    }

    /// <summary>Settings set by ConfigureTls, where the last good relay is
    /// remembered for the whole process.</summary>
    private static AppSettings? _settings;
}
