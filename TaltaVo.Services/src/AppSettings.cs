/*
 * Holds the app's persisted preferences and the host's unattended-access and trust data, all kept
 * in one JSON file. Load deserializes the file and runs Migrate to bring older saved versions
 * forward. When Migrate changed anything, Load writes the result straight back. Save stamps the
 * current version and rewrites the whole file. CheckUnattended decides unattended access, and
 * VerifyUnattended and AcceptsUnattended wrap it. The last accepted one-time-code step is static,
 * so every instance in the process shares it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaltaVo.Core.Protocol;
using TaltaVo.Core.Security;

namespace TaltaVo.Services;

public sealed class AppSettings
{
    /// <summary>
    /// Save stamps this value into the file. Migrate resets options for any file written below it.
    /// </summary>
    public const int CurrentVersion = 4;

    /// <summary>
    /// A file that lacks this field reads as zero, so it goes through every migration step.
    /// </summary>
    public int SettingsVersion { get; set; }

    public bool UseRelay { get; set; } = true;
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; } = RelayDefaults.Port;
    /// <summary>Empty = the stock network's address. A retired entry is ignored.</summary>
    public string EffectiveRelayHost =>
        !string.IsNullOrWhiteSpace(RelayHost) && !RelayDefaults.IsRetired(RelayHost)
            ? RelayHost.Trim() : RelayDefaults.Host;
    /// <summary>
    /// Zero or a negative port falls back to the default port, so a RelayPort of 0 gives
    /// RelayDefaults.Port.
    /// </summary>
    public int EffectiveRelayPort => RelayPort > 0 ? RelayPort : RelayDefaults.Port;
    /// <summary>
    /// Migrate clears this for files below version 2.
    /// </summary>
    public string RelayFingerprint { get; set; } = "";
    public string RelayLastGood { get; set; } = "";

    // Viewer's view behaviour.
    public bool AskBeforeControl { get; set; } = true;
    public bool TypeCharacters { get; set; }
    public bool AskedSoundPermission { get; set; }
    public bool ShowHealthOnConnect { get; set; }
    public bool QuicDirect { get; set; }

    public bool AllowAccountDevices { get; set; } = true;

    // Host's incoming-session permissions.
    public bool AllowInput { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public bool ShareSound { get; set; } = true;
    public bool PlaySound { get; set; } = true;
    public bool UseH265 { get; set; } = true;
    public bool SmartResolution { get; set; } = true;
    public bool GpuVideo { get; set; } = true;
    public bool UseHardwareEncoder { get; set; } = true;
    public bool AllowFileTransfer { get; set; } = true;
    public bool AllowRestart { get; set; } = true;
    public bool AllowBlockInput { get; set; } = true;
    public bool AllowPrivacy { get; set; } = true;
    public string DownloadDir { get; set; } = "";

    public bool LanListener { get; set; } = true;
    public bool DirectUdp { get; set; } = true;
    public int LanPort { get; set; } = 48810;

    // Open connections.
    public int DisplayIndex { get; set; }
    public bool PinToolbar { get; set; }
    public bool ShowStats { get; set; }
    public int ViewQuality { get; set; }
    public bool DefaultFit { get; set; } = true;
    public string ViewScale { get; set; } = "auto";
    public bool LowBwAuto { get; set; } = true;

    public int Quality { get; set; }

    /// <summary>
    /// Holds the token from ViewerAuthToken. Empty means unattended access is off.
    /// </summary>
    public string UnattendedPasswordHash { get; set; } = "";
    string _totp = "";
    /// <summary>
    /// A null assignment, including one from JSON, is stored as empty, so the Length checks below
    /// never see null.
    /// </summary>
    public string UnattendedTotpSecret { get => _totp; set => _totp = value ?? ""; }
    /// <summary>
    /// Holds the 30-second step of the last accepted code, and is zero until a code is accepted. It
    /// is static, so all instances share it and it lasts only for the process.
    /// </summary>
    static long _lastTotpStep;
    public bool HasUnattendedPassword => UnattendedPasswordHash.Length > 0;

    /// <summary>
    /// A null or empty password clears the hash. That turns off HasUnattendedPassword and, with it,
    /// UnattendedTwoStep.
    /// </summary>
    public void SetUnattendedPassword(string password)
        => UnattendedPasswordHash = string.IsNullOrEmpty(password) ? "" : ViewerAuthToken(password);

    /// <summary>
    /// Produces uppercase hex of SHA-256 over the UTF-8 bytes of a fixed prefix plus the password.
    /// Stored hashes and PasswordProof.Verify both use this token, so changing the prefix breaks
    /// every stored hash.
    /// </summary>
    public static string ViewerAuthToken(string password)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("hlx-v1:" + password)));

    /// <summary>
    /// Two-step needs both a code secret and a password. A secret alone has no effect.
    /// </summary>
    public bool UnattendedTwoStep => UnattendedTotpSecret.Length > 0 && HasUnattendedPassword;

    public enum UnattendedCheck { No, Ok, NeedCode, WrongCode }

    /// <summary>
    /// With no password, or a missing nonce or proof, the result is No. In password-only mode the
    /// result is Ok or No. In two-step mode, a proof over the bare nonce gives NeedCode, and a
    /// proof over the nonce joined to a fresh code gives Ok. Anything else gives WrongCode.
    /// </summary>
    public UnattendedCheck CheckUnattended(string nonce, string proof, string myId)
    {
        if (!HasUnattendedPassword || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(proof))
            return UnattendedCheck.No;
        bool passOk = PasswordProof.Verify(UnattendedPasswordHash, nonce, myId, proof);
        if (!UnattendedTwoStep) return passOk ? UnattendedCheck.Ok : UnattendedCheck.No;
        // A proof over the bare nonce shows the password is right but carries no code, so the peer
        // is asked for one.
        if (passOk) return UnattendedCheck.NeedCode;
        var now = DateTimeOffset.UtcNow;
        // Tries the current 30-second window first, then the one before and the one after. This
        // tolerates one step of clock skew.
        foreach (int skew in new[] { 0, -30, 30 })
        {
            var at = now.AddSeconds(skew);
            string code;
            // If Totp.Code throws on the secret, the check ends as a wrong code and nothing
            // propagates.
            try { code = Totp.Code(UnattendedTotpSecret, at); }
            catch { return UnattendedCheck.WrongCode; }
            if (!PasswordProof.Verify(UnattendedPasswordHash, nonce + "|" + code, myId, proof)) continue;
            // Unix time 95 gives step 3. Once step 3 is accepted, a later proof from step 3 or
            // earlier returns WrongCode, so a proof is not accepted twice.
            long step = at.ToUnixTimeSeconds() / 30;
            if (Interlocked.Read(ref _lastTotpStep) >= step) return UnattendedCheck.WrongCode;
            Interlocked.Exchange(ref _lastTotpStep, step);
            return UnattendedCheck.Ok;
        }
        return UnattendedCheck.WrongCode;
    }

    /// <summary>
    /// NeedCode and WrongCode both fold into false here.
    /// </summary>
    public bool VerifyUnattended(string nonce, string proof, string myId)
        => CheckUnattended(nonce, proof, myId) == UnattendedCheck.Ok;

    /// <summary>
    /// Besides returning the result, this sets offer.DenyCode to tell the peer why it was refused.
    /// An outcome of No leaves DenyCode unchanged.
    /// </summary>
    public bool AcceptsUnattended(SessionOffer offer, string myId)
    {
        var outcome = CheckUnattended(offer.Nonce, offer.Proof, myId);
        if (outcome == UnattendedCheck.NeedCode) offer.DenyCode = "totp";
        else if (outcome == UnattendedCheck.WrongCode) offer.DenyCode = "badcode";
        return outcome == UnattendedCheck.Ok;
    }

    public Dictionary<string, string> HostKeys { get; set; } = new();
    /// <summary>
    /// An entry may hold several comma-joined keys. A missing or empty entry falls back to
    /// AccountSession.KnownHostKey.
    /// </summary>
    public string PinnedHostKey(string id)
        => HostKeys.TryGetValue(id, out var k) && k.Length > 0 ? k : AccountSession.KnownHostKey(id);
    /// <summary>
    /// Moves the key to the front of the id's list, dropping any case-insensitive duplicate, and
    /// keeps at most three keys, newest first. If KeysOf yields a, b and c, adding d stores "d,a,b"
    /// and adding b stores "b,a,c". A null or empty id or key is ignored.
    /// </summary>
    public void TrustHostKey(string id, string key)
    {
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(key)) return;
        var keys = SessionCrypto.KeysOf(HostKeys.TryGetValue(id, out var prev) ? prev : null);
        keys.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
        keys.Insert(0, key);
        HostKeys[id] = string.Join(",", keys.Take(3));
    }

    public List<string> TrustedIds { get; set; } = new();
    public Dictionary<string, string> TrustedKeys { get; set; } = new();

    /// <summary>
    /// The id must be listed in TrustedIds and also have a non-empty key in TrustedKeys.
    /// </summary>
    public bool IsTrusted(string id, out string key)
    {
        key = "";
        return TrustedIds.Contains(id) && TrustedKeys.TryGetValue(id, out key!) && key.Length > 0;
    }

    /// <summary>
    /// Overwrites any earlier key and adds the id only once, so repeated calls don't duplicate
    /// TrustedIds.
    /// </summary>
    public void Trust(string id, string key)
    {
        TrustedKeys[id] = key;
        if (!TrustedIds.Contains(id)) TrustedIds.Add(id);
    }

    public List<SavedLocation> Locations { get; set; } = new();

    public List<string> RecentIds { get; set; } = new();

    public bool AskSessionNotes { get; set; } = true;

    public bool RecordOutgoing { get; set; }
    /// <summary>
    /// Empty or whitespace means EffectiveRecordingDir picks the default videos folder instead.
    /// </summary>
    public string RecordingDir { get; set; } = "";

    // DoNotVerify gives the videos folder's path even before the folder exists, so recordings
    // never fall back to a folder under the working directory.
    public string EffectiveRecordingDir =>
        !string.IsNullOrWhiteSpace(RecordingDir) ? RecordingDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "TaltaVo");

    public bool MinimizeToTray { get; set; } = true;
    public bool ShowLog { get; set; }

    public bool StartWithWindows { get; set; }

    public bool ServiceInstallDeclined { get; set; }

    /// The first-launch welcome has been seen on this machine.
    public bool WelcomeSeen { get; set; }
    public string Language { get; set; } = "";
    public string RelayExePath { get; set; } = "";

    public string TouchMode { get; set; } = "trackpad";

    public bool PhoneReachable { get; set; } = true;

    public bool PhoneSharingOnStart { get; set; }

    static string SettingsPath => HlxPaths.SettingsFile;

    /// <summary>
    /// Any failure to read or parse is swallowed and gives defaults, as does a file holding JSON
    /// null. A failed save after migration is ignored, so the migrated values still apply for this
    /// run.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new();
                if (s.Migrate()) { try { s.Save(); } catch { } }
                return s;
            }
        }
        catch { }
        return new AppSettings();
    }

    /// Bring settings written by an older version up to the current one.
    bool Migrate()
    {
        bool changed = false;
        // The steps are cumulative, so a version 1 file gets all three sets of resets. Each step
        // only overwrites values and never reads them.
        if (SettingsVersion < 2)
        {
            AllowClipboard = true;
            AllowFileTransfer = true;
            AllowRestart = true;
            AllowBlockInput = true;
            RelayFingerprint = "";   // re-pin against the current relay
            changed = true;
        }
        if (SettingsVersion < 3)
        {
            PinToolbar = false;
            ShowStats = false;
            ShowHealthOnConnect = false;
            changed = true;
        }
        if (SettingsVersion < 4)
        {
            DefaultFit = true;
            ViewScale = "auto";
            changed = true;
        }
        // Files from a newer version are also caught here and stamped down to CurrentVersion
        // without any resets.
        if (SettingsVersion != CurrentVersion)
        {
            SettingsVersion = CurrentVersion;
            changed = true;
        }
        return changed;
    }

    public void Save()
    {
        // Stamping the version before writing means a saved file never goes through Migrate again.
        // Unlike Load, Save lets IO exceptions reach the caller.
        SettingsVersion = CurrentVersion;
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this,
            new JsonSerializerOptions { WriteIndented = true }));
    }
}
