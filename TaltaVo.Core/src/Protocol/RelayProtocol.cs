/*
 * Turns control-plane messages into UTF-8 JSON and back, and sends them over a MessageStream as
 * type-10 messages. ControlMessage is a flat bag of nullable properties, and the string constants
 * are the values carried in its T tag. Encode and Decode share one options object, so names and
 * null handling match in both directions. SendAsync encodes first, then hands the bytes to
 * MessageStream.SendAsync, which adds the length prefix.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// Control-plane messages: how endpoints register with, and are introduced by, the
/// rendezvous relay.
/// </summary>
public static class RelayProtocol
{
    /// <summary>
    /// Decode never checks T against these tags, so an unknown tag still decodes and the caller
    /// must handle it.
    /// </summary>
    public const string Register = "register", Registered = "registered";
    public const string Ping = "ping", Pong = "pong";
    public const string Connect = "connect", Offer = "offer", Answer = "answer", Result = "result";
    public const string Attach = "attach", Attached = "attached";
    public const string Status = "status", Presence = "presence";
    public const string Challenge = "challenge", AuthMsg = "auth";
    public const string Wake = "wake", Observe = "observe";

    public const string DirectUsed = "direct", RoleHost = "host", RoleViewer = "viewer";

    /// <summary>
    /// With camelCase, T becomes "t" and DeviceId becomes "deviceId". Name matching on read is
    /// case-sensitive by default, so a peer must send exactly these names.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>camelCase, omitting nulls.</summary>
    public static byte[] Encode(ControlMessage m) => JsonSerializer.SerializeToUtf8Bytes(m, Options);

    /// <summary>
    /// A JSON literal null throws InvalidDataException, and malformed JSON throws the library's
    /// JsonException. A message without "t" keeps T as "".
    /// </summary>
    public static ControlMessage Decode(ReadOnlySpan<byte> payload) =>
        JsonSerializer.Deserialize<ControlMessage>(payload, Options)
        ?? throw new InvalidDataException("Bad control message.");

    /// <summary>Encode, send as a type-10 control message.</summary>
    public static ValueTask SendAsync(MessageStream s, ControlMessage m, CancellationToken ct) =>
        s.SendAsync(10, Encode(m), ct);
}

/// <summary>
/// Control-plane message envelope, plain field bag: unused fields are null and omitted on
/// the wire. The string type tag is deliberate - clarity and easy debugging over a compact
/// numeric encoding.
/// </summary>
public sealed class ControlMessage
{
    /// <summary>Message type, one of the RelayProtocol constants.</summary>
    public string T { get; set; } = "";

    public string? Id { get; set; }

    public string? DeviceId { get; set; }

    public string? Name { get; set; }

    public string? Os { get; set; }

    public string? Version { get; set; }

    public string? Target { get; set; }

    public string? SessionId { get; set; }

    public string? Role { get; set; }

    /// <summary>
    /// Nullable so that false still goes out while null is omitted: Ok=false is written as
    /// "ok":false.
    /// </summary>
    public bool? Ok { get; set; }

    public bool? Accept { get; set; }

    public string? Reason { get; set; }

    public string? From { get; set; }

    /// <summary>
    /// Nullable so that 0 is still sent; only null is left off the wire.
    /// </summary>
    public int? Online { get; set; }

    public string? RelayName { get; set; }

    public string? Auth { get; set; }

    public List<string>? Ids { get; set; }

    public List<string>? OnlineIds { get; set; }

    public string? Nonce { get; set; }

    public string? Proof { get; set; }

    public int? MaxMinutes { get; set; }

    public string? Account { get; set; }

    public bool? Trusted { get; set; }

    public string? Key { get; set; }

    public string? AccountName { get; set; }

    public List<string>? Macs { get; set; }

    public string? Redirect { get; set; }

    public string? Code { get; set; }

    public string? Plan { get; set; }

    public int? Max { get; set; }

    public bool? Paid { get; set; }

    public List<string>? Holders { get; set; }

    public string? DataKey { get; set; }

    public List<string>? Cand { get; set; }

    public List<string>? Lan { get; set; }

    public int? LanPort { get; set; }

    public string? TcpAddr { get; set; }

    public string? Nat { get; set; }

    public string? Addr { get; set; }

    public bool? Df { get; set; }
}
