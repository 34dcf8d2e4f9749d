using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace TaltaVo.Services;

/// <summary>
/// This device: its 9-digit TaltaVo ID, made once and kept, its name and a device GUID, in
/// identity.json under HlxPaths.DataDir.
/// </summary>
public sealed class LocalIdentity
{
    public string TaltaVoId { get; set; } = "";
    public string DeviceName { get; set; } = Environment.MachineName;
    public Guid DeviceId { get; set; }

    static string IdentityFile => Path.Combine(HlxPaths.DataDir, "identity.json");

    /// <summary>The kept identity; the first call on a device makes one and saves it.</summary>
    public static LocalIdentity Load()
    {
        LocalIdentity? id = null;
        try { if (File.Exists(IdentityFile)) id = JsonSerializer.Deserialize<LocalIdentity>(File.ReadAllText(IdentityFile)); }
        catch { }
        id ??= new LocalIdentity();
        bool changed = false;
        if (id.TaltaVoId.Length != 9 || !id.TaltaVoId.All(char.IsAsciiDigit)) { id.TaltaVoId = NewId(); changed = true; }
        if (id.DeviceId == Guid.Empty) { id.DeviceId = Guid.NewGuid(); changed = true; }
        if (string.IsNullOrWhiteSpace(id.DeviceName)) { id.DeviceName = Environment.MachineName; changed = true; }
        if (changed) { try { id.Save(); } catch { } }
        return id;
    }

    public void Save()
    {
        Directory.CreateDirectory(HlxPaths.DataDir);
        var tmp = IdentityFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, IdentityFile, overwrite: true);
    }

    /// <summary>A new ID for this device; the old one stops reaching it.</summary>
    public void RegenerateId()
    {
        string next;
        do next = NewId(); while (next == TaltaVoId);
        TaltaVoId = next;
        Save();
    }

    /// <summary>Nine digits, never starting with 0.</summary>
    static string NewId() => (RandomNumberGenerator.GetInt32(1, 10).ToString()
                              + RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8"));

    /// <summary>"123456789" as "123 456 789"; anything that is not all digits comes back as it is.</summary>
    public static string Formatted(string id)
    {
        var digits = (id ?? "").Replace(" ", "");
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit)) return id ?? "";
        return string.Join(" ", digits.Chunk(3).Select(c => new string(c)));
    }

    /// <summary>This machine's IPv4 addresses on interfaces that are up, loopback left out.</summary>
    public static IEnumerable<IPAddress> LocalAddresses()
    {
        NetworkInterface[] nics;
        try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
        catch { yield break; }
        foreach (var nic in nics)
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var a in nic.GetIPProperties().UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                    yield return a.Address;
        }
    }
}
