using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TaltaVo.Core;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

/// <summary>What the server knows about this account's team.</summary>
public sealed class AccountInfo
{
    public Guid TeamId { get; set; }
    public string Email { get; set; } = "";
    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";
    /// <summary>The team's name, kept apart from <see cref="Name"/>.</summary>
    public string Team { get; set; } = "";
    /// <summary>"personal" or "team".</summary>
    public string Plan { get; set; } = "personal";
    /// <summary>Display string ("Personal" / team name).</summary>
    public string PlanLabel { get; set; } = "Personal";
    public string Role { get; set; } = "owner";
    public int MaxDevices { get; set; }
    public int MaxSessions { get; set; }
    public int Devices { get; set; }
    public bool TwoFactor { get; set; }
    public DateTime? TrialEnds { get; set; }
    public DateTime? PeriodEnds { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public bool Listed { get; set; } = true;
    public string Status { get; set; } = "";
    /// <summary>The team policy the account sends down.</summary>
    public TeamPolicy? Policy { get; set; }
}

/// <summary>One of the account's enrolled devices.</summary>
public sealed class AccountDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Os { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>The host's identity-key fingerprint.</summary>
    public string HostKey { get; set; } = "";
    public bool Online { get; set; }
    public DateTime? LastSeen { get; set; }
    /// <summary>MAC addresses — for waking the device while it's off.</summary>
    public List<string> Macs { get; set; } = new();
    public string Owner { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public string Notes { get; set; } = "";
    public bool Unattended { get; set; }
}

/// <summary>Result of a sign-in/register round trip.</summary>
public sealed class SignInResult
{
    public bool Ok { get; set; }
    /// <summary>2FA is on — call again with the code that was sent.</summary>
    public bool NeedCode { get; set; }
    public string? CodeBy { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Who this person is, as far as the service is concerned.
///
/// What's on disk is the refresh token, the account's shape, the device list,
/// and a cached access token; all of it is dropped on sign-out or when the
/// service refuses the refresh.
/// </summary>
public static class AccountSession
{
	/// <summary>The UI language — "en" or "fr" — sent as Accept-Language.</summary>
	public static string Language { get => _language; set {
		// Any value other than "fr" falls back to "en", so a null or unknown language code becomes
		// English.
		_language = value == "fr" ? "fr" : "en";
		// The header set is shared by every request on the static client, so it is changed under a
		// lock on that client.
		lock (Http) {
			Http.DefaultRequestHeaders.AcceptLanguage.Clear();
			Http.DefaultRequestHeaders.AcceptLanguage.ParseAdd(_language == "fr" ? "fr-CA,fr;q=0.9,en;q=0.5" : "en");
		}
	} }
	private static string _language = "en";

	public static event Action? Changed;

	/// <summary>
	/// An empty stored server means the built-in default address; sign-out keeps the stored server,
	/// so a custom one survives.
	/// </summary>
	public static string Server          { get { EnsureLoaded(); return _stored.Server.Length > 0 ? _stored.Server : "https://linkservice.example"; } }
	public static bool   SignedIn        { get { EnsureLoaded(); return _stored.RefreshToken.Length > 0; } }
	public static AccountInfo? Account   { get { EnsureLoaded(); return _stored.RefreshToken.Length > 0 ? _stored.Account : null; } }
	public static IReadOnlyList<AccountDevice> Devices {
		get { EnsureLoaded(); return _stored.RefreshToken.Length > 0 ? _stored.Devices : Array.Empty<AccountDevice>(); }
	}

	// ── persistence ──────────────────────────────────────────────────────────

	private static string AccountFile => Path.Combine(HlxPaths.UserDir, "account.json");
	private static volatile bool _loaded;
	private static readonly object LoadLock = new();

	private static void EnsureLoaded()
	{
		// The flag is set once the read is over, so a caller on another thread waits for it
		// instead of seeing the empty session; a corrupt or unreadable file is tried once and
		// then left as an empty session for the life of the process.
		if (_loaded) return;
		lock (LoadLock)
		{
		if (_loaded) return;
		try
		{
			// A missing file leaves the empty session in place; a file holding JSON null also ends
			// up as an empty session.
			if (File.Exists(AccountFile))
				_stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(AccountFile), Json) ?? new();
		}
		catch { _stored = new(); }
		_loaded = true;
		}
	}

	/// <summary>
	/// Write failures are swallowed: the in-memory session stays current even when the disk copy
	/// falls behind.
	/// </summary>
	private static void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(AccountFile)!);
			// Writing to a side file and then moving it over the real one means a crash mid-write
			// leaves the old account.json whole rather than a truncated one.
			var tmp = AccountFile + ".tmp";
			File.WriteAllText(tmp, JsonSerializer.Serialize(_stored, Json));
			File.Move(tmp, AccountFile, overwrite: true);
		}
		catch { }
	}

	// ── local identity for claims about THIS device ──────────────────────────

	private static Func<LocalIdentity>? _identity;
	private static Func<AppSettings>? _settings;
	private static string? _platform;
	private static bool? _lastListed;

	public static void Configure(Func<LocalIdentity> identity, Func<AppSettings> settings, string? platform = null)
	{
		_identity = identity; _settings = settings; _platform = platform;
		EnsureLoaded();
	}

	private static string Platform => _platform ?? (OperatingSystem.IsWindows() ? "windows"
		: OperatingSystem.IsMacOS() ? "mac" : OperatingSystem.IsAndroid() ? "android" : OperatingSystem.IsIOS() ? "ios" : "linux");

	private static DateTime _lastInventory = DateTime.MinValue;

	/// <summary>
	/// Everything this device claims about itself when signing in, registering or refreshing.
	///
	/// Inventory is attached at most every six hours, and never on Android or iOS.
	/// </summary>
	public static object DeviceInfo()
	{
		// Without Configure, the identity is loaded straight from its own store on every call.
		var id = _identity?.Invoke() ?? LocalIdentity.Load();
		// An unreadable device certificate sends an empty deviceKey rather than failing the
		// sign-in.
		var fp = ""; try { fp = SessionCrypto.Fingerprint(SessionCrypto.DeviceCertificate()); } catch { }
		// When the host fingerprint can't be read, the device-certificate fingerprint stands in
		// for it.
		var host = ""; try { host = SessionCrypto.HostFingerprint(); } catch { host = fp; }
		// Null means "unknown", and Json drops null members, so the field is left out of the
		// request rather than sent as false.
		bool? unattended = null; try { unattended = _settings?.Invoke().HasUnattendedPassword; } catch { }
		object? inventory = null;
		// The six-hour clock only moves on a successful collect, so a failed collect is retried on
		// the next call.
		if (DateTime.UtcNow - _lastInventory > TimeSpan.FromHours(6) && !OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS())
		{ try { inventory = Inventory.Collect(); _lastInventory = DateTime.UtcNow; } catch { } }
		return new
		{
			taltaVoId   = id.TaltaVoId,
			appId         = id.TaltaVoId,
			deviceId      = id.DeviceId,
			deviceName    = id.DeviceName,
			os            = AppVersion.Os,
			platform      = Platform,
			version       = AppVersion.Short,
			deviceKey      = fp,
			hostKey       = host,
			macs          = string.Join(",", WakeOnLan.LocalMacs()),
			unattended    = unattended,
			inventory,
		};
	}

	// ── auth round trips ─────────────────────────────────────────────────────

	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
	};

	/// <summary>
	/// One client for the process; the 15-second timeout surfaces as an exception, which the
	/// callers treat as unreachable.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

	private sealed class Stored
	{
		public string       RefreshToken { get; set; } = "";
		public AccountInfo? Account      { get; set; }
		public List<AccountDevice> Devices { get; set; } = new();
		public string       AccessToken  { get; set; } = "";
		public string       Server       { get; set; } = "";
	}

	private sealed class AuthReply
	{
		public bool   Ok           { get; set; }
		public bool   NeedCode     { get; set; }
		public string? CodeBy      { get; set; }
		public string? Error       { get; set; }
		public string? RefreshToken { get; set; }
		public string? AccessToken { get; set; }
		public AccountInfo? Account { get; set; }
	}

	/// <summary>
	/// Serializes every read-modify-write of the stored session. Each refresh
	/// rotates the refresh token server-side, so two refreshes racing on the same
	/// token could sign this install out for no reason but timing. Waiters re-read
	/// the latest state after the lock instead.
	/// </summary>
	private static readonly SemaphoreSlim Gate = new(1, 1);
	private static Stored _stored = new();

	/// <summary>POST to the server, hand back (status, reply). Not serialized — callers lock where needed. Null reply with status 0 = unreachable.</summary>
	private static async Task<(int status, AuthReply? reply)> PostAuthAsync(string path, object body, CancellationToken ct)
	{
		try
		{
			// Any transport failure, timeout or cancellation included, comes back as status 0 with
			// no reply.
			using var res = await Http.PostAsJsonAsync(Server + path, body, Json, ct).ConfigureAwait(false);
			AuthReply? reply = null;
			// A body that isn't the expected JSON still returns the real status, with a null
			// reply.
			try { reply = await res.Content.ReadFromJsonAsync<AuthReply>(Json, ct).ConfigureAwait(false); } catch { }
			return ((int)res.StatusCode, reply);
		}
		catch { return (0, null); }
	}

	/// <summary>Saves a note, and optionally a ticket, for a relay session.</summary>
	public static async Task<bool> SaveSessionNoteAsync(string relaySessionId, string notes, string? ticket, CancellationToken ct = default)
	{
		// A session id that isn't a GUID, or a signed-out device, returns false without any
		// request.
		if (!Guid.TryParse(relaySessionId, out var sid) || !SignedIn) return false;
		try {
			var bearer = await AccessTokenAsync(ct).ConfigureAwait(false);
			if (string.IsNullOrEmpty(bearer)) return false;
			using var req = new HttpRequestMessage(HttpMethod.Post, $"{Server}/api/v1/sessions/{sid}/note") {
				Content = JsonContent.Create(new { notes, ticket }, options: Json),
			};
			req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
			using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
			return res.IsSuccessStatusCode;
		} catch { return false; }
	}

	public static Task<SignInResult> SignInAsync(string email, string password, string? code = null,
		CancellationToken ct = default) =>
		AuthAsync("/api/v1/auth/login", new { email = email.Trim(), password, code, deviceInfo = DeviceInfo() }, ct);

	public static Task<SignInResult> RegisterAsync(string name, string email, string password,
		CancellationToken ct = default) =>
		AuthAsync("/api/v1/auth/register", new { name = name.Trim(), email = email.Trim(), password, deviceInfo = DeviceInfo() }, ct);

	private static async Task<SignInResult> AuthAsync(string path, object body, CancellationToken ct)
	{
		var (status, r) = await PostAuthAsync(path, body, ct).ConfigureAwait(false);
		// Order matters: an unreachable server, then an unreadable reply, then a 2FA prompt, and
		// only then the ok and refresh-token checks.
		if (status == 0)  return new SignInResult { Error = "Can't reach TaltaVo. Check your internet connection and try again." };
		if (r is null)    return new SignInResult { Error = "Unexpected answer from TaltaVo. Try again later." };
		if (r.NeedCode)   return new SignInResult { NeedCode = true, CodeBy = r.CodeBy, Error = r.Error };
		// A reply that claims success but has no refresh token counts as a failure, since nothing
		// could renew the session.
		if (!r.Ok || string.IsNullOrEmpty(r.RefreshToken))
			return new SignInResult { Error = r.Error ?? "Sign-in failed." };

		await Gate.WaitAsync(ct).ConfigureAwait(false);
		// A new sign-in clears the device list; the fire-and-forget refresh below fills it again.
		try { _stored.RefreshToken = r.RefreshToken!; _stored.AccessToken = r.AccessToken ?? ""; _stored.Account = r.Account; _stored.Devices = new(); Save(); }
		finally { Gate.Release(); }
		// Changed and the notices run after the lock is released, so handlers can read the session
		// without waiting on Gate.
		Changed?.Invoke();
		Notices.Resolve("signed-out");        // signed in again — nothing to re-arm
		Notices.Resolve("account-offline");
		if (r.Account is { } signedIn)
		{
			Notices.Post(NoticeText.SignedIn(signedIn));
			CheckAccountState(signedIn);
		}
		// The sign-in returns without waiting for the device list.
		Safe.Fire(RefreshDevicesAsync(), "account device refresh");
		return new SignInResult { Ok = true };
	}

	/// <summary>Forget locally first. The signed-out state must hold even if the
	/// service never sees the logout request.</summary>
	public static async Task SignOutAsync()
	{
		string old;
		EnsureLoaded();
		await Gate.WaitAsync().ConfigureAwait(false);
		try
		{
			// The old refresh token is captured before the state is wiped, so the logout call can
			// still name it.
			old = _stored.RefreshToken;
			_stored = new Stored { Server = _stored.Server };
			Save();
		}
		finally { Gate.Release(); }
		Changed?.Invoke();
		ForgetAccountNotices();
		// A device that was already signed out sends no logout request.
		if (old.Length > 0)
		{
			try { using var r = await Http.PostAsJsonAsync(Server + "/api/v1/auth/logout", new { refreshToken = old }, Json).ConfigureAwait(false); }
			catch { }
		}
	}

	// ── access tokens ────────────────────────────────────────────────────────

	/// <summary>A token is good if it won't expire within half an hour AND this device's key still matches the one it names. A token that carries no key is accepted as is.</summary>
	private static bool StillGood(AccountClaims? c)
	{
		// The margin is 30 * 60 = 1800 seconds: a token expiring 29 minutes from now is already
		// refreshed.
		if (c is null || c.Expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds() <= 30 * 60L) return false;
		if (c.Key.Length == 0) return true;          // a token that carries no key predates this check — keep it rather than churn
		string here = ""; try { here = SessionCrypto.Fingerprint(SessionCrypto.DeviceCertificate()); } catch { }
		// If this device's key can't be read, the token is kept rather than refreshed on every
		// call.
		if (here.Length == 0 || string.Equals(here, c.Key, StringComparison.OrdinalIgnoreCase)) return true;
		FileLog.Write("account: this device's key changed since the sign-in token was issued — getting a new token");
		return false;
	}

	/// <summary>Drop the cached token so the next AccessTokenAsync fetches a fresh one.</summary>
	public static void ForgetAccessToken()
	{
		EnsureLoaded();
		// This blocks the calling thread for as long as a refresh holds Gate, which can be the
		// whole network round trip.
		Gate.Wait();
		try { _stored.AccessToken = ""; Save(); } finally { Gate.Release(); }
	}

	/// <summary>The cached access token while it is still good; otherwise a new one obtained with the
	/// refresh token. A refused refresh (401) signs this device out; an unreachable server falls back
	/// to the cached token while it hasn't expired.</summary>
	public static async Task<string?> AccessTokenAsync(CancellationToken ct = default)
	{
		EnsureLoaded();
		// No refresh token means signed out; there is nothing to renew, so nothing is sent.
		if (_stored.RefreshToken.Length == 0) return null;

		// No lock on this fast path: the refresh path below re-reads under the lock anyway.
		var cached = AccountToken.Peek(_stored.AccessToken);
		if (StillGood(cached)) return _stored.AccessToken;

		// These flags carry the outcome past the lock, so events and notices fire only after Gate
		// is released.
		bool changed = false, signedOut = false, unreachable = false;
		string? oldPlan = null, oldLabel = null;
		AccountInfo? fresh = null;
		// The lock spans the WHOLE round trip, not just the writes.
		await Gate.WaitAsync(ct).ConfigureAwait(false);
		string? token;
		try {
		// Two callers that both saw a stale token must not both spend the rotating
		// refresh token — the second loses and would otherwise sign the device out.
		// Re-check under the lock and ride the first one's refresh.
		cached = AccountToken.Peek(_stored.AccessToken);
		// An early return still passes through the finally, so Gate is released.
		if (StillGood(cached)) return _stored.AccessToken;

		var id = _identity?.Invoke() ?? LocalIdentity.Load();
		var (status, r) = await PostAuthAsync("/api/v1/auth/refresh",
			new { refreshToken = _stored.RefreshToken, deviceId = id.DeviceId, deviceInfo = DeviceInfo() }, ct).ConfigureAwait(false);

		// Refused outright — this install must NOT keep riding the cached token.
		if (status == 401)
		{
			_stored = new Stored { Server = _stored.Server };
			Save();
			changed = true; signedOut = true;
			// Clearing _lastListed makes the next sign-in treat the listing state as unknown.
			_lastListed = null;
			token = null;
		}
		else if (r?.Ok == true && !string.IsNullOrEmpty(r.AccessToken))
		{
			_stored.AccessToken = r.AccessToken!;
			// The rotated refresh token replaces the spent one.
			if (!string.IsNullOrEmpty(r.RefreshToken)) _stored.RefreshToken = r.RefreshToken;
			if (r.Account is not null)
			{
				// Only a plan or team change raises Changed; other account fields are updated
				// without one.
				changed = _stored.Account?.Plan != r.Account.Plan || _stored.Account?.Team != r.Account.Team;
				if (_stored.Account is { } before) {
					// The old plan is kept only when the plan itself changed, so a team rename
					// alone posts no plan-change notice.
					if (_stored.Account.Plan != r.Account.Plan) { oldPlan = _stored.Account.Plan; oldLabel = _stored.Account.PlanLabel; }
				}
				_stored.Account = r.Account;
				fresh = r.Account;
			}
			Save();
			token = _stored.AccessToken;
		}
		else
		{
			// Unreachable / server error: a token we can still spend beats refusing.
			token = cached is { Expired: false } ? _stored.AccessToken : null;
			// This is set only when no token could be handed back; a still-spendable cached token
			// counts as reachable.
			unreachable = token is null;
		}
		}
		finally { Gate.Release(); }
		if (changed) Changed?.Invoke();
		if (signedOut)
		{
			ForgetAccountNotices();              // the plan is gone with the session
			Notices.Post(NoticeText.SignedOutByServer());
		}
		else if (unreachable) Notices.Post(NoticeText.AccountUnreachable(), after: TimeSpan.FromHours(1));
		else if (token is not null) Notices.Resolve("account-offline");

		// A plan change this device just learned of — say so once, with what changed.
		if (fresh is not null) {
			if (oldPlan is not null) Notices.Post(NoticeText.PlanChanged(oldPlan, oldLabel, fresh));
			CheckAccountState(fresh);
		}
		return token;
	}

	/// <summary>Sign-out drops every account-derived notice so none of them
	/// carries over into the signed-out period.</summary>
	private static void ForgetAccountNotices()
	{
		_lastListed = null;
		// These ids must match the ones the account notices post under, or a notice would outlive
		// the session.
		foreach (var id in new[] { "device-limit", "device-near-limit", "subscription", "account-offline", "plan", "plan-limit" })
			Notices.Resolve(id);
	}

	/// <summary>This device's own account facts, as they currently stand.</summary>
	public static void ReviewAccount() { if (Account is { } a) CheckAccountState(a); }

	/// <summary>Posts or resolves the account notices: this device not being listed,
	/// the device list nearly full, and a subscription that needs attention.</summary>
	private static void CheckAccountState(AccountInfo a)
	{
		try
		{
			if (!a.Listed)
			{
				// The device-limit notice is resolved first except when the device was already
				// unlisted last time, so the notice is replaced on a change but not churned on
				// every check.
				if (_lastListed is not false) Notices.Resolve("device-limit");
				Notices.Post(NoticeText.DeviceNotListed(a), after: TimeSpan.FromHours(24));
			}
			else
			{
				// This clears only a device-limit notice that this process itself posted for an
				// unlisted device.
				if (_lastListed is false) Notices.Resolve("device-limit");
				// The near-limit window is max(1, MaxDevices/20): with 10 devices it warns at 9,
				// with 100 at 95; plans of 3 or fewer never warn.
				if (a.MaxDevices > 3 && a.Devices >= a.MaxDevices - Math.Max(1, a.MaxDevices / 20))
					Notices.Post(NoticeText.DevicesNearLimit(a), after: TimeSpan.FromDays(7));
				else Notices.Resolve("device-near-limit");
			}
			_lastListed = a.Listed;

		var s = NoticeText.Subscription(a);
		if (s is not null) Notices.Post(s,
			after: s.Kind == NoticeKind.Error ? TimeSpan.FromHours(4) : TimeSpan.FromHours(24));
		else Notices.Resolve("subscription");
		}
		catch (Exception ex) { Safe.Report(ex, "account state notices"); }
	}

	// ── devices ──────────────────────────────────────────────────────────────

	/// <summary>Pulls the account's device list, leaving out this device.</summary>
	public static async Task<IReadOnlyList<AccountDevice>> RefreshDevicesAsync(CancellationToken ct = default)
	{
		var token = await AccessTokenAsync(ct).ConfigureAwait(false);
		// With no token, the list stored on disk is returned unchanged.
		if (token is null) return Devices;

		try
		{
			using var req = new HttpRequestMessage(HttpMethod.Get, Server + "/api/v1/devices");
			req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
			using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
			if (!res.IsSuccessStatusCode) return Devices;

			var list = (await res.Content.ReadFromJsonAsync<List<AccountDevice>>(Json, ct).ConfigureAwait(false)) ?? new();

			var me = _identity?.Invoke();
			// This device is matched by its TaltaVo id, so it never shows up in its own device
			// list.
			if (me is not null) list.RemoveAll(d => d.Id == me.TaltaVoId);
			await Gate.WaitAsync(ct).ConfigureAwait(false);
			// The list is written only after the server answered; a failed fetch keeps the
			// previous list.
			try { _stored.Devices = list; Save(); } finally { Gate.Release(); }
			Changed?.Invoke();
			return list;
		}
		catch { return Devices; }
	}

	/// <summary>Reports this device's details to the account — fire-and-forget; the answer is ignored.</summary>
	public static async Task ReportSelfAsync(CancellationToken ct = default)
	{
		var token = await AccessTokenAsync(ct).ConfigureAwait(false);
		if (token is null) return;
		try
			{
				using var req = new HttpRequestMessage(HttpMethod.Post, Server + "/api/v1/devices/self") { Content = JsonContent.Create(DeviceInfo(), options: Json) };
				req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
				using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
			}
		catch { }
	}

	/// <summary>The host's identity-key fingerprint the account knows for a device.</summary>
	public static string? KnownHostKey(string taltaVoId) =>
		Devices.FirstOrDefault(d => d.Id == taltaVoId) is { HostKey: { Length: > 0 } k } ? k : null;

	public static AccountDevice? Device(string taltaVoId) =>
		Devices.FirstOrDefault(d => d.Id == taltaVoId);

	/// <summary>Wake a device through the relay with the account as the credential, at the MACs given
	/// (a saved location's) and those the account knows for it.</summary>
	public static async Task<bool> WakeViaRelayAsync(string relayHost, int relayPort, string targetId,
	IEnumerable<string> macs, CancellationToken ct = default)
	{
		var token = await AccessTokenAsync(ct).ConfigureAwait(false);
		if (token is null) return false;
		var id = _identity?.Invoke() ?? LocalIdentity.Load();
		// The access token is the credential for the wake; without one no wake is sent.
		var known = macs.Union(Device(targetId)?.Macs ?? [], StringComparer.OrdinalIgnoreCase);
		return await RelayClient.WakeAsync(relayHost, relayPort, id, targetId, known, token, ct).ConfigureAwait(false);
	}
}

/// <summary>
/// The per-connection gate for account-signed incoming sessions: the offer must
/// carry account trust, the settings must allow account devices, and the viewer
/// key must be a 64-character fingerprint.
/// </summary>
public static class AccountTrust
{
	/// <summary>
	/// The offer has to pass all three checks; a viewer key of any length other than 64 is refused.
	/// </summary>
	public static bool Accepts(SessionOffer offer, AppSettings settings) => offer.AccountTrusted && settings.AllowAccountDevices &&
		!string.IsNullOrEmpty(offer.ViewerKey) && offer.ViewerKey.Length == 64;
}
