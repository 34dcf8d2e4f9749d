using System.Text.Json;

namespace TaltaVo.Services;

/// <summary>
/// A reading of a PC's health, sent as the JSON text of the "health" session message in answer to
/// "healthQuery". Numbers the OS does not tell are -1 (percentages) or 0 (sizes).
/// </summary>
public sealed class HealthSnapshot
{
    public string Machine { get; set; } = "";
    public string Os { get; set; } = "";
    public string User { get; set; } = "";
    public string Cpu { get; set; } = "";
    public string TaltaVoVersion { get; set; } = "";
    public long UptimeSeconds { get; set; }
    public long RamTotalMb { get; set; }
    public long RamUsedMb { get; set; }
    public int CpuPercent { get; set; } = -1;
    public int BatteryPercent { get; set; } = -1;
    public bool PendingReboot { get; set; }
    public bool OnBattery { get; set; }
    public List<Disk> Disks { get; set; } = new();
    public List<string> Addresses { get; set; } = new();

    public sealed class Disk
    {
        public string Name { get; set; } = "";
        public double TotalGb { get; set; }
        public double FreeGb { get; set; }
    }

    public string ToJson() => JsonSerializer.Serialize(this);

    public static HealthSnapshot? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON gives null, just like empty text. Other exceptions are not caught.
        try { return JsonSerializer.Deserialize<HealthSnapshot>(json); }
        catch (JsonException) { return null; }
    }
}

/// <summary>Reads this machine's health from what the OS tells.</summary>
public static class HealthProbe
{
    public static HealthSnapshot Collect()
    {
        var h = new HealthSnapshot
        {
            Machine = Environment.MachineName,
            Os = AppVersion.Os,
            User = Environment.UserName,
            TaltaVoVersion = AppVersion.Informational,
            UptimeSeconds = Environment.TickCount64 / 1000,
            Addresses = LocalIdentity.LocalAddresses().Select(a => a.ToString()).ToList(),
        };
        foreach (var d in DriveInfo.GetDrives())
        {
            // Each drive is read separately, so one drive that throws does not lose the others.
            try
            {
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable) || d.TotalSize <= 0) continue;
                // Sizes are in decimal gigabytes: 512,110,190,592 bytes gives about 512.1.
                h.Disks.Add(new HealthSnapshot.Disk { Name = d.Name, TotalGb = d.TotalSize / 1e9, FreeGb = d.AvailableFreeSpace / 1e9 });
            }
            catch { }
        }
        if (OperatingSystem.IsLinux()) ReadLinux(h);
        else h.RamTotalMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
        return h;
    }

    static void ReadLinux(HealthSnapshot h)
    {
        try
        {
            var mem = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':', 2))
                .ToDictionary(p => p[0], p => long.TryParse(p[1].Trim().Split(' ')[0], out var kb) ? kb : 0);
            h.RamTotalMb = mem.GetValueOrDefault("MemTotal") / 1024;
            // Used memory is everything except what is available, and caches count as available.
            h.RamUsedMb = (mem.GetValueOrDefault("MemTotal") - mem.GetValueOrDefault("MemAvailable")) / 1024;
        }
        catch { }
        try
        {
            h.Cpu = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim() ?? "";
            var (idle1, total1) = CpuTimes();
            // The caller is blocked for the 200 ms sample.
            Thread.Sleep(200);
            var (idle2, total2) = CpuTimes();
            // If total ticks grow by 40 and idle by 30, CPU use is 100 × (1 − 30/40) = 25%.
            if (total2 > total1) h.CpuPercent = (int)Math.Round(100.0 * (1 - (double)(idle2 - idle1) / (total2 - total1)));
        }
        catch { }
        try
        {
            var bat = Directory.GetDirectories("/sys/class/power_supply", "BAT*").FirstOrDefault();
            if (bat != null)
            {
                h.BatteryPercent = int.Parse(File.ReadAllText(Path.Combine(bat, "capacity")).Trim());
                h.OnBattery = File.ReadAllText(Path.Combine(bat, "status")).Trim() == "Discharging";
            }
        }
        catch { }
        h.PendingReboot = File.Exists("/var/run/reboot-required");
    }

    static (long idle, long total) CpuTimes()
    {
        var f = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
        // After the "cpu" label, fields 3 and 4 are idle and iowait, and both count as idle.
        return (f[3] + (f.Length > 4 ? f[4] : 0), f.Sum());
    }
}
