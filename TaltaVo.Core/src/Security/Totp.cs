using System.Security.Cryptography;
using System.Text;

namespace TaltaVo.Core.Security;

/// <summary>
/// RFC 6238 time-based codes: SHA-1, 30 second step, six digits, Base32 secrets without
/// padding - the same parameters every authenticator app and <c>otpauth://</c> link uses.
/// </summary>
public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>A fresh secret: 20 random bytes is the recommended strength for HMAC-SHA1.</summary>
    public static string NewSecret(int bytes = 20)
    {
        // Fewer than 10 bytes gives a weak key; the upper bound keeps the Base32 secret short
        // enough to type or put in a QR code.
        if (bytes is < 10 or > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(bytes));
        }

        return Base32Encode(RandomNumberGenerator.GetBytes(bytes));
    }

    /// <summary>The code a correct authenticator app shows at <paramref name="at"/> (defaults to now).</summary>
    public static string Code(string base32Secret, DateTimeOffset? at = null, int digits = 6, int period = 30)
    {
        var key = Base32Decode(base32Secret);
        return CodeForStep(key, StepOf(at ?? DateTimeOffset.UtcNow, period), digits);
    }

    /// <summary>True if <paramref name="code"/> matches now, with one step of tolerance either side of clock drift.</summary>
    public static bool Verify(string base32Secret, string code, int window = 1, DateTimeOffset? at = null)
        => MatchStep(base32Secret, code, window, at) is not null;

    /// <summary>
    /// The time-step <paramref name="code"/> matched, or null — so the caller can refuse a code it has
    /// already accepted. A TOTP code is valid for ~ninety seconds; without this check the same
    /// captured code signs in again.
    /// </summary>
    public static long? MatchStep(string base32Secret, string code, int window = 1, DateTimeOffset? at = null, int digits = 6, int period = 30)
    {
        if (string.IsNullOrWhiteSpace(base32Secret) || code is null)
        {
            return null;
        }

        // Spaces and dashes are dropped so a code typed as "123 456" or "123-456" still counts,
        // while the digit count is still checked on the cleaned string.
        var cleaned = new string(code.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (cleaned.Length != digits || !cleaned.All(char.IsAsciiDigit))
        {
            return null;
        }

        byte[] key;
        try
        {
            // A malformed stored secret is treated as "no match" rather than raising, so a bad
            // record fails sign-in quietly.
            key = Base32Decode(base32Secret);
        }
        catch (FormatException)
        {
            return null;
        }

        var center = StepOf(at ?? DateTimeOffset.UtcNow, period);
        var probe = Encoding.ASCII.GetBytes(cleaned);
        long? found = null;
        // With window 1 the steps center-1, center and center+1 are tried, so a code is accepted
        // for about ninety seconds around its own step.
        for (var offset = -window; offset <= window; offset++)
        {
            var candidate = CodeForStep(key, center + offset, digits);
            // Every offset in the window is computed and compared even after a match, so the time
            // taken does not reveal which step matched; only the first match is kept.
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(candidate), probe) && found is null)
            {
                found = center + offset;
            }
        }

        // Secret material should not outlive the check.
        CryptographicOperations.ZeroMemory(key);
        // The matched step, not a bool, so a caller can record it and refuse a code from that step
        // or earlier a second time.
        return found;
    }

    /// <summary>The <c>otpauth://</c> URI an authenticator app scans as a QR code.</summary>
    public static string Uri(string issuer, string account, string base32Secret)
    {
        // Issuer and account are percent-escaped separately, so a colon inside either one cannot
        // be read as the label separator.
        var label = Escape(issuer) + ":" + Escape(account);
        return $"otpauth://totp/{label}?secret={base32Secret}&issuer={Escape(issuer)}&algorithm=SHA1&digits=6&period=30";
    }

    /// <summary>
    /// RFC 4226 HOTP for one time-step: HMAC-SHA1 over the big-endian step, dynamic truncation,
    /// zero-padded to exactly <paramref name="digits"/> characters.
    /// </summary>
    public static string CodeForStep(byte[] key, long step, int digits = 6)
    {
        Span<byte> counter = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counter, step);
        Span<byte> mac = stackalloc byte[HMACSHA1.HashSizeInBytes];
        HMACSHA1.HashData(key, counter, mac);
        int offset = mac[^1] & 0x0F;
        int binary = ((mac[offset] & 0x7F) << 24) | (mac[offset + 1] << 16) | (mac[offset + 2] << 8) | mac[offset + 3];
        long modulo = (long)Math.Pow(10, digits);
        return (binary % modulo).ToString().PadLeft(digits, '0');
    }

    private static string Escape(string s) => System.Uri.EscapeDataString(s ?? "");

    /// <summary>
    /// Integer division floors toward zero for times after 1970; for example 1,000,000,059 seconds
    /// with a 30 second step gives step 33,333,335.
    /// </summary>
    private static long StepOf(DateTimeOffset at, int period) => at.ToUnixTimeSeconds() / period;

    // ---- Base32 (RFC 4648, unpadded) -------------------------------------------

    public static string Base32Encode(ReadOnlySpan<byte> data)
    {
        // Five bits per character, rounded up: 20 bytes is 160 bits, which is exactly 32
        // characters.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0;
        int bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                // The mask keeps five bits; higher bits left in buffer are already written and are
                // ignored.
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 0x1F]);
                bits -= 5;
            }
        }
        if (bits > 0)
        {
            // Leftover bits are padded with zeros on the right to fill one last character; no '='
            // padding is written.
            sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        }
        return sb.ToString();
    }

    public static byte[] Base32Decode(string text)
    {
        var result = new List<byte>(text.Length * 5 / 8);
        int buffer = 0;
        int bits = 0;
        foreach (var raw in text)
        {
            // Padding, spaces and dashes are skipped, and lower case is accepted, so secrets
            // copied from apps or grouped for reading still decode.
            if (raw == '=' || raw == ' ' || raw == '-')
            {
                continue;
            }
            var index = Alphabet.IndexOf(char.ToUpperInvariant(raw));
            if (index < 0)
            {
                throw new FormatException("Not a Base32 character: " + raw);
            }
            buffer = (buffer << 5) | index;
            bits += 5;
            // Each byte takes the top eight bits waiting in buffer; trailing bits fewer than eight
            // are the encoder's zero padding and are dropped.
            if (bits >= 8)
            {
                result.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return result.ToArray();
    }
}
