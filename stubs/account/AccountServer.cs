// Stands in for the maker's account server: the sign-in, device, session-note, team and update
// endpoints that AccountSession, TeamDevice and Updater call. Everything lives in accounts.json in
// the data dir (edit it to give a user two-step — "totpSecret" — or a team); updates come from
// updates.json there, keyed by platform. Every user is on the free plan.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using TaltaVo.Core.Protocol;
using TaltaVo.Core.Security;

namespace TaltaVo.AccountStub;

/// <summary>The account server on 127.0.0.1, keeping its users in <c>accounts.json</c> under the data dir.</summary>
public sealed class AccountServer(string dataDir)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>A device counts as online while it was seen within this long.</summary>
    static readonly TimeSpan OnlineFor = TimeSpan.FromMinutes(10);
    readonly object _gate = new();
    WebApplication? _app;

    /// <summary>Signs the access tokens when given (the relay stand-in checks them with the same); else a secret of its own.</summary>
    public string? Secret { get; init; }

    string StateFile => Path.Combine(dataDir, "accounts.json");

    /// <summary>Starts listening on 127.0.0.1 at <paramref name="port"/> (0 picks one) and returns the port.</summary>
    public int Start(int port)
    {
        Directory.CreateDirectory(dataDir);
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = b.Build();
        Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        _app = app;
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new Uri(url).Port;
    }

    public void Stop()
    {
        _app?.StopAsync().GetAwaiter().GetResult();
        _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _app = null;
    }

    void Map(WebApplication app)
    {
        app.MapPost("/api/v1/auth/register", (RegisterBody b) => Locked(s =>
        {
            if (string.IsNullOrWhiteSpace(b.Email) || string.IsNullOrEmpty(b.Password))
                return Fail(400, "Enter an email and a password.");
            if (s.Users.Any(u => Same(u.Email, b.Email))) return Fail(409, "An account with this email already exists.");
            var salt = RandomNumberGenerator.GetBytes(16);
            var user = new User { Id = Guid.NewGuid(), TeamId = Guid.NewGuid(), Email = b.Email.Trim(), Name = b.Name ?? "",
                Salt = Convert.ToBase64String(salt), Hash = Hash(b.Password, salt) };
            s.Users.Add(user);
            return SignedIn(s, user, b.DeviceInfo);
        }));

        app.MapPost("/api/v1/auth/login", (LoginBody b) => Locked(s =>
        {
            var user = s.Users.FirstOrDefault(u => Same(u.Email, b.Email ?? ""));
            if (user is null || !CryptographicOperations.FixedTimeEquals(
                    Convert.FromBase64String(user.Hash), Convert.FromBase64String(Hash(b.Password ?? "", Convert.FromBase64String(user.Salt)))))
                return Fail(401, "Wrong email or password.");
            if (user.TotpSecret.Length > 0)
            {
                if (string.IsNullOrWhiteSpace(b.Code)) return Results.Json(new { ok = false, needCode = true, codeBy = "app" });
                // A code is spent once: its time step must be later than the last one accepted.
                var step = Totp.MatchStep(user.TotpSecret, b.Code);
                if (step is null || step <= user.LastStep)
                    return Results.Json(new { ok = false, needCode = true, codeBy = "app", error = "Wrong code." });
                user.LastStep = step.Value;
            }
            return SignedIn(s, user, b.DeviceInfo);
        }));

        app.MapPost("/api/v1/auth/refresh", (RefreshBody b) => Locked(s =>
        {
            // The refresh token is rotated: the spent one is refused from now on.
            if (!s.Sessions.Remove(b.RefreshToken ?? "", out var uid) || s.Users.FirstOrDefault(u => u.Id == uid) is not { } user)
                return Fail(401, "Signed out.");
            return SignedIn(s, user, b.DeviceInfo);
        }));

        app.MapPost("/api/v1/auth/logout", (LogoutBody b) => Locked(s =>
        {
            s.Sessions.Remove(b.RefreshToken ?? "");
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/v1/devices", (HttpRequest r) => Locked(s =>
            Bearer(s, r) is { } user ? Results.Json(s.Devices.Where(d => d.UserId == user.Id)) : Results.Unauthorized()));

        app.MapPost("/api/v1/devices/self", (HttpRequest r, DeviceInfo info) => Locked(s =>
        {
            if (Bearer(s, r) is not { } user) return Results.Unauthorized();
            Seen(s, user, info);
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/api/v1/sessions/{sid:guid}/note", (Guid sid, HttpRequest r, NoteBody b) => Locked(s =>
        {
            if (Bearer(s, r) is not { } user) return Results.Unauthorized();
            s.Notes.Add(new Note(sid, user.Id, b.Notes ?? "", b.Ticket, DateTime.UtcNow));
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/v1/devices/{id:guid}/policy", (Guid id) => Locked(s =>
        {
            var owner = s.Devices.FirstOrDefault(d => d.DeviceId == id) is { } d ? s.Users.FirstOrDefault(u => u.Id == d.UserId) : null;
            var team = s.Teams.FirstOrDefault(t => t.Devices.Contains(id) || t.Id == owner?.TeamId);
            return Results.Json(new { policy = team?.Policy, team = team?.Name ?? "" });
        }));

        app.MapPost("/api/v1/devices/{id:guid}/inventory", (Guid id, JsonElement inventory) => Locked(s =>
        {
            s.Inventory[id] = inventory;
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/api/v1/devices/enroll", (EnrollBody b) => Locked(s =>
        {
            if (s.Teams.FirstOrDefault(t => t.Token.Length > 0 && t.Token == b.Token) is not { } team)
                return Fail(400, "Unknown deployment token.");
            if (b.Info?.DeviceId is { } id && id != Guid.Empty && !team.Devices.Contains(id)) team.Devices.Add(id);
            return Results.Json(new { ok = true, team = team.Name });
        }));

        app.MapGet("/api/v1/updates/{platform}", (string platform, string? v) =>
        {
            var file = Path.Combine(dataDir, "updates.json");
            var releases = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, Release>>(File.ReadAllText(file), Json) : null;
            // Offered only when the manifest names a version above the one the client runs.
            if (releases?.GetValueOrDefault(platform) is { } u && Version.TryParse(u.Version, out var offered)
                && (!Version.TryParse(v, out var running) || offered > running))
                return Results.Json(new { available = true, u.Mandatory, u.Version, u.Size, u.Url, u.Sha256, u.Notes });
            return Results.Json(new { available = false });
        });
    }

    // ── state ────────────────────────────────────────────────────────────────

    /// <summary>Each request reads accounts.json, changes it and writes it back, so hand edits apply at once.</summary>
    IResult Locked(Func<State, IResult> f)
    {
        lock (_gate)
        {
            var s = File.Exists(StateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile), Json) ?? new() : new();
            if (Secret is { Length: > 0 }) s.Secret = Secret;
            else if (s.Secret.Length == 0) s.Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var result = f(s);
            File.WriteAllText(StateFile, JsonSerializer.Serialize(s, Json));
            return result;
        }
    }

    static IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);

    static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    static string Hash(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));

    IResult SignedIn(State s, User user, DeviceInfo? info)
    {
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        s.Sessions[refresh] = user.Id;
        Seen(s, user, info);
        return Results.Json(new { ok = true, refreshToken = refresh, accessToken = Token(s, user, info), account = Account(s, user, info) });
    }

    /// <summary>Records the device a sign-in, refresh or devices/self names, under the user.</summary>
    static void Seen(State s, User user, DeviceInfo? info)
    {
        if (info is null || info.DeviceId == Guid.Empty) return;
        var d = s.Devices.FirstOrDefault(x => x.DeviceId == info.DeviceId);
        if (d is null) s.Devices.Add(d = new Device { DeviceId = info.DeviceId });
        d.UserId = user.Id; d.Owner = user.Email; d.LastSeen = DateTime.UtcNow;
        d.Id = info.TaltaVoId ?? ""; d.Name = info.DeviceName ?? ""; d.Os = info.Os ?? ""; d.Platform = info.Platform ?? "";
        d.Version = info.Version ?? ""; d.HostKey = info.HostKey ?? ""; d.Unattended = info.Unattended ?? false;
        d.Macs = (info.Macs ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>The access token: the claims signed with this server's secret; "key" is the device fingerprint the client sent.</summary>
    string Token(State s, User user, DeviceInfo? info)
    {
        var a = Account(s, user, info);
        return AccountToken.Sign(new AccountClaims
        {
            UserId = user.Id, TeamId = user.TeamId, DeviceId = info?.DeviceId ?? Guid.Empty, Role = user.Role, Plan = a.Plan,
            MaxSessions = a.MaxSessions, Key = info?.DeviceKey ?? "", Name = user.Name,
            Expires = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds(),
        }, AccountToken.KeyFrom(s.Secret));
    }

    AccountReply Account(State s, User user, DeviceInfo? info)
    {
        var team = s.Teams.FirstOrDefault(t => t.Id == user.TeamId);
        var plan = Plans.Personal;
        var seats = Math.Max(1, team?.Seats ?? 1);
        var mine = s.Devices.Where(d => d.UserId == user.Id).ToList();
        var max = Plans.MaxDevices(plan, seats);
        // The first MaxDevices devices seen are listed; a later one is over the limit.
        var at = mine.FindIndex(d => d.DeviceId == info?.DeviceId);
        return new AccountReply(user.TeamId, user.Email, user.Name, team?.Name ?? "", plan, Plans.Label(plan), user.Role,
            max, Plans.MaxSessions(plan, seats), mine.Count, user.TotpSecret.Length > 0, at < max, "active", team?.Policy);
    }

    /// <summary>The user a "Bearer" access token names, when this server signed it and it has not expired.</summary>
    static User? Bearer(State s, HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        var c = h.StartsWith("Bearer ") ? AccountToken.Verify(h[7..], AccountToken.KeyFrom(s.Secret)) : null;
        return c is null ? null : s.Users.FirstOrDefault(u => u.Id == c.UserId);
    }

    // ── shapes ───────────────────────────────────────────────────────────────

    sealed record DeviceInfo(string? TaltaVoId, Guid DeviceId, string? DeviceName, string? Os, string? Platform,
        string? Version, string? DeviceKey, string? HostKey, string? Macs, bool? Unattended);
    sealed record RegisterBody(string? Name, string? Email, string? Password, DeviceInfo? DeviceInfo);
    sealed record LoginBody(string? Email, string? Password, string? Code, DeviceInfo? DeviceInfo);
    sealed record RefreshBody(string? RefreshToken, DeviceInfo? DeviceInfo);
    sealed record LogoutBody(string? RefreshToken);
    sealed record NoteBody(string? Notes, string? Ticket);
    sealed record EnrollBody(string? Token, DeviceInfo? Info);
    sealed record Release(string Version, bool Mandatory, long Size, string Url, string Sha256, string Notes);
    sealed record Note(Guid SessionId, Guid UserId, string Notes, string? Ticket, DateTime At);
    sealed record AccountReply(Guid TeamId, string Email, string Name, string Team, string Plan, string PlanLabel, string Role,
        int MaxDevices, int MaxSessions, int Devices, bool TwoFactor, bool Listed, string Status, TeamPolicy? Policy);

    sealed class State
    {
        public string Secret { get; set; } = "";
        public List<User> Users { get; set; } = [];
        /// <summary>Refresh token → user id.</summary>
        public Dictionary<string, Guid> Sessions { get; set; } = [];
        public List<Device> Devices { get; set; } = [];
        public List<Team> Teams { get; set; } = [];
        public List<Note> Notes { get; set; } = [];
        public Dictionary<Guid, JsonElement> Inventory { get; set; } = [];
    }

    sealed class User
    {
        public Guid Id { get; set; }
        public Guid TeamId { get; set; }
        public string Email { get; set; } = "";
        public string Name { get; set; } = "";
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        public string Role { get; set; } = "owner";
        /// <summary>Base32 TOTP secret; set means two-step is on.</summary>
        public string TotpSecret { get; set; } = "";
        public long LastStep { get; set; }
    }

    /// <summary>A team set up by hand in accounts.json: its users share its id as TeamId; a deployment token enrolls PCs.</summary>
    sealed class Team
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Token { get; set; } = "";
        public int Seats { get; set; } = 1;
        public TeamPolicy? Policy { get; set; }
        public List<Guid> Devices { get; set; } = [];
    }

    /// <summary>A device as GET /api/v1/devices lists it, plus whose it is.</summary>
    sealed class Device
    {
        public Guid DeviceId { get; set; }
        public Guid UserId { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Os { get; set; } = "";
        public string Platform { get; set; } = "";
        public string Version { get; set; } = "";
        public string HostKey { get; set; } = "";
        public bool Online => DateTime.UtcNow - LastSeen < OnlineFor;
        public DateTime LastSeen { get; set; }
        public List<string> Macs { get; set; } = [];
        public string Owner { get; set; } = "";
        public List<string> Tags { get; set; } = [];
        public string Notes { get; set; } = "";
        public bool Unattended { get; set; }
    }
}
