using System.Runtime.InteropServices;

namespace TaltaVo.Services;

/// <summary>
/// taltavo: links ("taltavo:123456789", "taltavo://123456789?password=..."). A link that reaches a
/// second launch is stashed in the user folder and taken by the running window.
/// </summary>
public static class Links
{
    public const string Scheme = "taltavo";

    public sealed record Link(string Id, string? Password);

    static string StashFile => Path.Combine(HlxPaths.UserDir, "link.txt");
    static readonly object Gate = new();

    /// <summary>Makes the OS hand taltavo: links to this program (Windows: the user's URL protocol keys).</summary>
    public static void Register()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue("", "URL:TaltaVo");
            key.SetValue("URL Protocol", "");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex) { FileLog.Write("link registration: " + ex.Message); }
    }

    public static void Stash(string link)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(HlxPaths.UserDir);
            File.WriteAllText(StashFile, link.Trim());
        }
    }

    /// <summary>The stashed link, once: taking it removes it.</summary>
    public static string? Take()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(StashFile)) return null;
                var link = File.ReadAllText(StashFile).Trim();
                File.Delete(StashFile);
                return link.Length > 0 ? link : null;
            }
            catch (IOException) { return null; }
        }
    }

    /// <summary>The ID and password a link names, or null when it names no 9-digit ID.</summary>
    public static Link? Parse(string link)
    {
        if (!link.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)) return null;
        var rest = link[(Scheme.Length + 1)..].TrimStart('/');
        var q = rest.IndexOf('?');
        var path = Uri.UnescapeDataString(q >= 0 ? rest[..q] : rest).TrimEnd('/');
        if (path.StartsWith("connect/", StringComparison.OrdinalIgnoreCase)) path = path[8..];
        var id = new string(path.Where(c => c is not (' ' or '-')).ToArray());
        if (id.Length != 9 || !id.All(char.IsAsciiDigit)) return null;
        string? password = null;
        if (q >= 0)
            foreach (var pair in rest[(q + 1)..].Split('&'))
            {
                var kv = pair.Split('=', 2);
                if (kv.Length == 2 && kv[0] is "password" or "pw") password = Uri.UnescapeDataString(kv[1]);
            }
        return new Link(id, password);
    }
}

/// <summary>Asks Windows for a 1 ms timer, so frame pacing and sleeps keep time. Elsewhere the timer is already fine.</summary>
public static class HighResTimer
{
    [DllImport("winmm.dll")]
    static extern uint timeBeginPeriod(uint ms);

    public static void Enable()
    {
        if (!OperatingSystem.IsWindows()) return;
        try { timeBeginPeriod(1); } catch { }
    }
}
