using System.Security.Cryptography;
using System.Text;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// Proof of the unattended password without sending it: HMAC-SHA256 keyed by the password's
/// token (AppSettings.ViewerAuthToken) over the session nonce and the host's ID. A two-step code
/// is folded into the nonce as nonce|code, so the host checks it with the same Verify.
/// </summary>
public static class PasswordProof
{
    // Separates the password token from a two-step code in the viewer's auth string. The token
    // itself is hex, so it never holds one.
    const char CodeMark = '#';

    /// <summary>The viewer's proof for <paramref name="nonce"/>, from its auth string (token, or token with a code).</summary>
    public static string Make(string auth, string nonce, string deviceId)
    {
        int mark = auth.IndexOf(CodeMark);
        if (mark >= 0) nonce = nonce + "|" + auth[(mark + 1)..];
        return Compute(mark >= 0 ? auth[..mark] : auth, nonce, deviceId);
    }

    /// <summary>The auth string whose proofs also cover a two-step code.</summary>
    public static string WithCode(string auth, string code)
    {
        int mark = auth.IndexOf(CodeMark);
        return (mark >= 0 ? auth[..mark] : auth) + CodeMark + code.Trim();
    }

    public static bool Verify(string secret, string nonce, string deviceId, string proof)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(proof)) return false;
        var expected = Encoding.ASCII.GetBytes(Compute(secret, nonce, deviceId));
        return CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(proof.ToUpperInvariant()));
    }

    static string Compute(string secret, string nonce, string deviceId) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret.ToUpperInvariant()),
            Encoding.UTF8.GetBytes(nonce + "\n" + (deviceId ?? "").Replace(" ", ""))));
}
