/*
 * Builds a device inventory dictionary from one HealthProbe reading, the core count and, on
 * Windows or macOS, a machine model string. The result is kept for an hour so repeated calls skip
 * the probe. On macOS the os entry is replaced with the runtime's own description.
 */
using System.Runtime.InteropServices;

namespace TaltaVo.Services;

// The PC inventory: hardware, volumes, OS details. Well under a kilobyte of
// JSON, sent to the server's device inventory endpoint. Built on the health
// probe's reading so the two always agree.
public static class Inventory
{
    /// <summary>
    /// Holds the UTC time of the last build and the dictionary it produced, and stays null until
    /// the first call.
    /// </summary>
    static (DateTime At, Dictionary<string, object?> Data)? _cache;

    public static Dictionary<string, object?> Collect()
    {
        // Cached for an hour.
        if (_cache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromHours(1)) return c.Data;

        var h = HealthProbe.Collect();
        // Megabytes are divided by 1024 and rounded to one decimal, so 16384 MB total with 8192
        // used gives ramGb 16 and ramFreeGb 8. A zero total gives a free value of 0. Only the
        // first eight disks and the first address are kept.
        var data = new Dictionary<string, object?>
        {
            ["os"] = h.Os,
            ["cpu"] = h.Cpu,
            ["cores"] = Environment.ProcessorCount,
            ["ramGb"] = Math.Round(h.RamTotalMb / 1024d, 1),
            ["ramFreeGb"] = h.RamTotalMb > 0 ? Math.Round((h.RamTotalMb - h.RamUsedMb) / 1024d, 1) : 0,
            ["disks"] = h.Disks.Take(8).Select(x => new { name = x.Name, totalGb = x.TotalGb, freeGb = x.FreeGb }).ToList(),
            ["user"] = h.User,
            ["uptimeH"] = Math.Round(h.UptimeSeconds / 3600d, 1),
            ["rebootPending"] = h.PendingReboot,
            ["ip"] = h.Addresses.FirstOrDefault(),
        };
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var maker = (Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", "") as string ?? "").Trim();
                var product = (Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", "") as string ?? "").Trim();
                // A product name that already starts with the maker is kept alone; otherwise the
                // maker is put in front, so "Acme" and "Box 5" give "Acme Box 5". An empty maker
                // matches any product, which leaves the product alone.
                var model = (product.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? product : maker + " " + product).Trim();
                if (model.Length > 0 && !model.Contains("To be filled", StringComparison.OrdinalIgnoreCase)) data["model"] = model;
            }
            catch { }
        }
        else if (OperatingSystem.IsMacOS())
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/sysctl", "-n hw.model") { RedirectStandardOutput = true, UseShellExecute = false };
                using var p = System.Diagnostics.Process.Start(psi);
                if (p is not null)
                {
                    // Output is read to the end before waiting, so a full redirected pipe can't
                    // stall the child while this thread waits on it.
                    string m = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit(2000);
                    if (m.Length > 0) data["model"] = m;
                }
            }
            catch { }
            data["os"] = RuntimeInformation.OSDescription;
        }
        _cache = (DateTime.UtcNow, data);
        return data;
    }
}
