using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaVo.Services.Daemon;

/// <summary>One JSON object per line each way on the <c>TaltaVo.Host</c> named pipe — the
/// whole control channel between the desktop app and the service. Every field is
/// populated only by the message types in <see cref="T"/> that use it; unused fields stay null
/// and are omitted from the wire format.</summary>
public sealed class DaemonMessage
{
    /// <summary>Message type: hello / status / log / offer / offerDone / answer / chatSend / chat /
    /// voice / talkBack / talkBackState / reload.</summary>
    [JsonPropertyName("t")] public string T { get; set; } = "";

    // ---- host identity (status + offer) ----
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Relay { get; set; }
    public int Devices { get; set; }
    public int Viewers { get; set; }

    // ---- live stats (status) ----
    public int Fps { get; set; }
    public int VideoFps { get; set; }
    public int LinkKbps { get; set; }
    public long Bps { get; set; }
    public int CaptureMs { get; set; }
    public int EncodeMs { get; set; }
    public int Tiles { get; set; }
    public bool Lan { get; set; }
    public int LanPort { get; set; }

    // ---- handshake (hello) ----
    public string? Version { get; set; }
    public string? Engine { get; set; }

    // ---- chat / log (chat, chatSend, log) ----
    public string? Line { get; set; }

    // ---- access-offer flow (offer, answer, offerDone) ----
    public string? Sid { get; set; }
    public string? FromId { get; set; }
    public string? FromName { get; set; }
    public string? Via { get; set; }
    public bool Accept { get; set; }
    public bool Always { get; set; }
    public bool? Control { get; set; }
    public bool? Files { get; set; }

    // ---- voice / talk-back (voice, talkBack, talkBackState) ----
    public bool? On { get; set; } // voice/talkBack/talkBackState

    /// <summary>
    /// Omits null, zero and false, so for example Accept=false is not sent; the reader sees the
    /// same default. Names other than "t" go out as PascalCase, and matching on read is
    /// case-sensitive.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
    };

    public string Serialize()
    {
        return JsonSerializer.Serialize(this, Opts);
    }

    /// <summary>
    /// Returns null for invalid JSON and for the literal "null", so callers treat both as "skip
    /// this line".
    /// </summary>
    public static DaemonMessage? Parse(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<DaemonMessage>(line, Opts);
        }
        catch
        {
            return null;
        }
    }
}
