/*
 * Carries an update check's answer: availability, whether mandatory, version, size, download URL,
 * SHA-256 hash and notes.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TaltaVo.Services;

public sealed class UpdateInfo
{
    public bool Available { get; set; }
    public bool Mandatory { get; set; }
    public string Version { get; set; } = "";
    public long Size { get; set; }
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
}
