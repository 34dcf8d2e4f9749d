using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using TaltaVo.Services;

namespace TaltaVo.App;

/// <summary>Marks a QuickSupport.app / QuickSupport.exe build, whose download name embeds a brand code.</summary>
public static partial class QuickSupport
{
    /// <summary>The file name we were launched as.</summary>
    /// <remarks>On macOS, the name of the enclosing <c>.app</c> bundle.</remarks>
    static readonly string Exe = OperatingSystem.IsMacOS() && (Environment.ProcessPath ?? "").Contains(".app/", StringComparison.Ordinal)
        ? Path.GetFileName((Environment.ProcessPath ?? "")[..((Environment.ProcessPath ?? "").IndexOf(".app/", StringComparison.Ordinal) + 4)]) : Path.GetFileName(Environment.ProcessPath ?? "");

    // True when the file name contains QuickSupport or the `--quicksupport` argument is present.
    public static bool IsActive { get; } = Exe.Contains("QuickSupport", StringComparison.OrdinalIgnoreCase)
        || Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--quicksupport", StringComparison.OrdinalIgnoreCase));

    /// <summary>The white-label account embedded in the file name, lowercased for the brand endpoint.</summary>
    public static string BrandCode { get; } = BrandRegex().Match(Exe) is { Success: true } m
        ? m.Groups[1].Value.ToLowerInvariant() : "";

    /// <summary>The live session's invite, embedded in the file name as <c>-S-&lt;invite&gt;</c>.</summary>
    public static string SupportInvite { get; } = InviteRegex().Match(Exe) is { Success: true } m
        ? m.Groups[1].Value.ToUpperInvariant() : "";

    /// <summary>
    /// A brand code is 4 to 16 alphanumerics after QuickSupport plus '-', '_' or a space;
    /// "QuickSupport_Acme01.exe" gives "acme01". Only the first match counts.
    /// </summary>
    [GeneratedRegex(@"QuickSupport[-_ ]([A-Za-z0-9]{4,16})", RegexOptions.IgnoreCase)]
    private static partial Regex BrandRegex();

    /// <summary>
    /// The lookahead rejects longer runs: "-S-AB12CD34.exe" gives "AB12CD34", but "-S-AB12CD345"
    /// gives no invite.
    /// </summary>
    [GeneratedRegex(@"-S-([A-Za-z0-9]{8})(?![A-Za-z0-9])", RegexOptions.IgnoreCase)]
    private static partial Regex InviteRegex();

    /// <summary>Tells the server that this host is ready with the given code for the invite.
    /// False on any failure.</summary>
    public static async Task<bool> ReportReadyAsync(string hostId, string code)
    {
        // Sends nothing unless there is an invite, a 9-character host id and an 8-character code;
        // any other length returns false without a request.
        if (SupportInvite.Length == 0 || hostId.Length != 9 || code.Length != 8) return false;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var res = await http.PostAsJsonAsync("https://taltavo.example/api/v1/support/" + SupportInvite + "/ready",
                new { hostId, code }).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return false;
            // A success status alone is not enough: the body must also say ok, and a missing or
            // null body counts as false.
            return (await res.Content.ReadFromJsonAsync<ReadyDto>().ConfigureAwait(false))?.Ok ?? false;
        }
        catch { return false; }
    }

    /// <summary>Where QuickSupport keeps its identity, kept out of the agent's own store so the two
    /// never fight over the same machine id or activation.</summary>
    public static string DataDir => Path.Combine(HlxPaths.UserDir, "QuickSupport");

    /// <summary>
    /// Bound case-insensitively by the web JSON defaults of the HttpClient JSON extensions, so "ok"
    /// fills Ok.
    /// </summary>
    sealed class ReadyDto { public bool Ok { get; set; } }

    /// <summary>The white-label brand's name, colour and logo, or null when there is none.</summary>
    public static async Task<Brand?> LoadBrandAsync()
    {
        // With no brand code in the file name, nothing is fetched and callers get the default
        // look.
        if (BrandCode.Length == 0) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var info = await http.GetFromJsonAsync<BrandDto>("https://taltavo.example/api/v1/brand/" + BrandCode).ConfigureAwait(false);
            if (info is null || string.IsNullOrWhiteSpace(info.Name)) return null;

            // Only an https logo is fetched, and one over 600 KB is dropped.
            byte[]? logo = null;
            // A logo that fails to download is skipped, so the brand still loads with a null Logo.
            if (!string.IsNullOrEmpty(info.Logo) && Uri.TryCreate(info.Logo, UriKind.Absolute, out var u) && u.Scheme == "https")
            {
                try { logo = await http.GetByteArrayAsync(u).ConfigureAwait(false); if (logo.Length > 600_000) logo = null; }
                catch { }
            }

            // Only a "#RRGGBB" colour is kept; names, short forms and alpha values fall back to
            // the default blue.
            var color = info.Color is { } c && System.Text.RegularExpressions.Regex.IsMatch(c, "^#[0-9A-Fa-f]{6}$") ? c : "#2F8BFF";
            return new Brand(info.Name.Trim(), color, logo);
        }
        catch { return null; }
    }

    public sealed record Brand(string Name, string Color, byte[]? Logo);

    sealed class BrandDto { public string? Name { get; set; } public string? Color { get; set; } public string? Logo { get; set; } }
}
