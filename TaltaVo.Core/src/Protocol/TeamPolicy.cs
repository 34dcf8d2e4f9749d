using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// A team's policy for its enrolled PCs, sent by the account server. It can only narrow what the
/// host's own settings allow.
/// </summary>
public sealed class TeamPolicy
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public bool NoFiles { get; set; }
    public bool NoClipboard { get; set; }
    public bool NoTerminal { get; set; }
    public bool AlwaysAsk { get; set; }
    public bool RecordSessions { get; set; }
    public int IdleMinutes { get; set; }

    [JsonIgnore]
    public bool IsEmpty => !NoFiles && !NoClipboard && !NoTerminal && !AlwaysAsk && !RecordSessions && IdleMinutes <= 0;

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static TeamPolicy Parse(string json) => JsonSerializer.Deserialize<TeamPolicy>(json, Json) ?? new TeamPolicy();
}
