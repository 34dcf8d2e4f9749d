using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// What an account sign-in returns. Carrying the team and device in the token is what
/// isolates organisations: forging one needs the signing secret, and editing one breaks
/// the signature.
/// </summary>
public sealed class AccountClaims
{
    [JsonPropertyName("uid")] public Guid UserId { get; set; }
    [JsonPropertyName("tid")] public Guid TeamId { get; set; }
    [JsonPropertyName("did")] public Guid DeviceId { get; set; }
    [JsonPropertyName("role")] public string Role { get; set; } = "owner";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "personal";
    /// <summary>
    /// When a token omits "max", the claims default to the free plan's session limit.
    /// </summary>
    [JsonPropertyName("max")] public int MaxSessions { get; set; } = Plans.FreeSessions;
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>The user's assigned groups.</summary>
    [JsonPropertyName("tags")] public string? Tags { get; set; }
    [JsonPropertyName("exp")] public long Expires { get; set; }

    /// <summary>
    /// Expired is true from the exact expiry second onward.
    /// </summary>
    [JsonIgnore] public bool Expired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= Expires;
    [JsonIgnore] public bool CanControlTeamDevices => Role is "owner" or "admin" or "technician";
    [JsonIgnore] public bool Paid => Plan is "pro" or "team" or "business";
}

public static class AccountToken
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Base64url(payload) "." Base64url(HMAC-SHA256(payload)).</summary>
    public static string Sign(AccountClaims claims, byte[] key)
    {
        if (key.Length < 32)
        {
            throw new ArgumentException("The token key must be at least 32 bytes.", nameof(key));
        }
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims, Json);
        var mac = HMACSHA256.HashData(key, payload);
        return ToBase64Url(payload) + "." + ToBase64Url(mac);
    }

    /// <summary>The claims, or null for a forged, edited or expired token.</summary>
    public static AccountClaims? Verify(string token, byte[] key)
    {
        // The length cap keeps an oversized input from being decoded and hashed at all.
        if (string.IsNullOrEmpty(token) || key.Length < 32 || token.Length > 4096)
        {
            return null;
        }
        var dot = token.IndexOf('.');
        // Rejects a token with an empty payload or an empty signature part before any decoding.
        if (dot <= 0 || dot == token.Length - 1)
        {
            return null;
        }
        try
        {
            var payload = FromBase64Url(token.AsSpan(0, dot));
            var mac = FromBase64Url(token.AsSpan(dot + 1));
            var expected = HMACSHA256.HashData(key, payload);
            // The signature is checked in constant time and before the JSON is parsed, so payload
            // content is never read unless the key signed it.
            if (!CryptographicOperations.FixedTimeEquals(mac, expected))
            {
                return null;
            }
            var claims = JsonSerializer.Deserialize<AccountClaims>(payload, Json);
            // Expiry is checked only after the signature, so an edited "exp" value is caught as a
            // forgery first.
            return claims is null || claims.Expired ? null : claims;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The payload without checking the signature. For use only where the caller
    /// already holds something that confirms it. Never use it to let a caller in.
    /// </summary>
    public static AccountClaims? Peek(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }
        var dot = token.IndexOf('.');
        // Unlike Verify, a token with nothing after the dot still yields claims here, because the
        // signature is never looked at.
        if (dot <= 0)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<AccountClaims>(FromBase64Url(token.AsSpan(0, dot)), Json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Turns the configured secret (base64 or raw) into key bytes.</summary>
    public static byte[] KeyFrom(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            // An empty key comes back for missing configuration; Sign then throws and Verify
            // rejects every token, because both need 32 bytes.
            return [];
        }
        try
        {
            var bytes = Convert.FromBase64String(configured.Trim());
            // A Base64 string is used as the key only when it decodes to at least 32 bytes;
            // shorter results fall back to the UTF-8 bytes of the text.
            if (bytes.Length >= 32)
            {
                return bytes;
            }
        }
        catch
        {
            // Not base64; the raw bytes are the secret.
        }
        return System.Text.Encoding.UTF8.GetBytes(configured.Trim());
    }

    /// <summary>
    /// Base64url without padding keeps the token safe to put in URLs and headers unchanged.
    /// </summary>
    private static string ToBase64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(ReadOnlySpan<char> s)
    {
        var padded = s.ToString().Replace('-', '+').Replace('_', '/');
        // A length of 1 modulo 4 is never valid Base64, so it is left alone and FromBase64String
        // throws on it.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }
}
