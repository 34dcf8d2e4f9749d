using System.Text.Json;

namespace TaltaVo.Services.Mac;

// The ReplayKit extension is a separate sandboxed process that iOS starts and
// kills on its own (memory pressure, a phone call, the user stopping the
// broadcast). It owns neither the relay nor the account credential, so the app
// leaves this file behind before launching it and the extension reads it back.
public sealed class BroadcastConfig
{
    /// <summary>The port of the relay the broadcast connects to.</summary>
    public int RelayPort { get; set; }
    /// <summary>
    /// Blank means no access code, and then offers are only admitted by account or unattended
    /// password.
    /// </summary>
    public string CodeToken { get; set; } = "";
    public string RelayHost { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// Written by the app, so the extension and app agree on when the configuration was made.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    public static string ConfigFile(string groupDir) => Path.Combine(groupDir, "broadcast.json");
    public static string StatusFile(string groupDir) => Path.Combine(groupDir, "broadcast-status.json");
    public static string StopFile(string groupDir) => Path.Combine(groupDir, "broadcast-stop");

    // The app group's `data` folder, shared by the app and the extension; the
    // extension keeps its settings and log there.
    public static string DataDir(string groupDir) => Path.Combine(groupDir, "data");

    public const string AppGroup = "group.com.melnedex.taltavo";
    public const string ExtensionBundleId = "com.melnedex.taltavo.broadcast";

    public static BroadcastConfig Read(string groupDir)
    {
        // A missing or unreadable file yields null; Start turns that into telling the user to open
        // the app.
        try { return JsonSerializer.Deserialize<BroadcastConfig>(File.ReadAllText(ConfigFile(groupDir))); }
        catch { return null; }
    }

    /// <summary>
    /// Overwrites the whole file each time; the extension only reads it at Start.
    /// </summary>
    public void Write(string groupDir) =>
        File.WriteAllText(ConfigFile(groupDir), JsonSerializer.Serialize(this));
}

/// <summary>What the broadcast is doing, written by the extension and read by the
/// app. It exists so the app can say something other than "open Screen
/// Recording" — a broadcast has no error dialog of its own to speak through.</summary>
public sealed class BroadcastStatus
{
    public string Peer { get; set; } = "";
    public string Line { get; set; } = "";
    public DateTime AtUtc { get; set; }

    // A status file is only believable while the extension is still writing it.
    // A killed extension leaves its last line behind.
    public bool Live => DateTime.UtcNow - AtUtc < TimeSpan.FromSeconds(7);

    public static BroadcastStatus Read(string groupDir)
    {
        try
        {
            // A missing or half-written file gives null, so the caller has to check before using
            // Live.
            return JsonSerializer.Deserialize<BroadcastStatus>(
                File.ReadAllText(BroadcastConfig.StatusFile(groupDir)));
        }
        catch { return null; }
    }
}
