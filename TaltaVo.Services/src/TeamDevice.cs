/*
 * Runs team membership in one background loop, started once. On each pass the loop tries any
 * pending deployment-token enrollment, refreshes the team policy and, once a team name is known,
 * posts the inventory. The policy sits in a static field that is seeded from policy.json at type
 * load. It is replaced only when the server's copy serializes differently, and is then saved,
 * logged, posted as a notice and raised through PolicyChanged.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

// The PC's side of TaltaVo Team: enrolled once from a deployment token,
// reporting its inventory every few hours, and keeping the team's policy for
// the host loop and the card's notice.
public static class TeamDevice
{
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    /// <summary>
    /// The first Start call sets this to 1; later calls see 1 and return without starting a second
    /// loop.
    /// </summary>
    static int _started;
    /// <summary>
    /// Read at type initialization, so the last saved policy applies before the server answers. A
    /// missing or unreadable file gives an empty policy.
    /// </summary>
    static TeamPolicy _policy = LoadCached();
    static string PolicyFile => Path.Combine(HlxPaths.DataDir, "policy.json");

    public static TeamPolicy Policy => _policy;
    public static string TeamName { get; private set; } = "";
    public static event Action<TeamPolicy>? PolicyChanged;
    public static event Action<string>? Log;

    static TeamPolicy LoadCached()
    {
        try { return File.Exists(PolicyFile) ? TeamPolicy.Parse(File.ReadAllText(PolicyFile)) : new TeamPolicy(); }
        catch { return new TeamPolicy(); }
    }

    public static void Start(Func<LocalIdentity> identity, Func<object> deviceInfo, CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        Safe.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            // The first pass, five seconds in, comes before this mark, so the first report goes
            // out on the second pass, about ten minutes after start.
            DateTime nextInventory = DateTime.UtcNow.AddMinutes(1);
            while (!ct.IsCancellationRequested)
            {
                // Each step has its own catch, so a failed enrollment doesn't skip the policy
                // refresh or the inventory. Cancellation isn't caught and ends the loop.
                try { await EnrollIfPendingAsync(deviceInfo, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { Log?.Invoke("Team enrollment: " + ex.Message); }
                try { await RefreshPolicyAsync(identity().DeviceId, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { FileLog.Write("team policy: " + ex.Message); }
                if (DateTime.UtcNow >= nextInventory && TeamName.Length > 0)
                {
                    // The mark moves before the post, so a failed post waits the full six hours
                    // instead of retrying on the next pass.
                    nextInventory = DateTime.UtcNow.AddHours(6);
                    try { await Http.PostAsJsonAsync($"{AccountSession.Server}/api/v1/devices/{identity().DeviceId}/inventory", Inventory.Collect(), Json, ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { FileLog.Write("inventory: " + ex.Message); }
                }
                await Task.Delay(TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
            }
        }, "team device background");
    }

    public static async Task RefreshPolicyAsync(Guid deviceId, CancellationToken ct)
    {
        if (deviceId == Guid.Empty) return;
        PolicyReply? reply = await Http.GetFromJsonAsync<PolicyReply>($"{AccountSession.Server}/api/v1/devices/{deviceId}/policy", Json, ct).ConfigureAwait(false);
        if (reply is null) return;
        TeamName = reply.Team ?? "";
        TeamPolicy policy = reply.Policy ?? new TeamPolicy();
        // Comparing serialized forms makes an unchanged policy return here, so the file, log,
        // notice and event fire only on a real change. The team name is still updated above.
        if (policy.ToJson() == _policy.ToJson()) return;
        _policy = policy;
        // A failed write is ignored: the new policy applies in memory, but a restart loads the
        // older file until a refresh replaces it.
        try { Directory.CreateDirectory(HlxPaths.DataDir); File.WriteAllText(PolicyFile, policy.ToJson()); } catch { }
        Log?.Invoke(policy.IsEmpty ? "Team policy: none" : "Team policy from " + TeamName + ": " + Describe(policy));
        if (!policy.IsEmpty) Notices.Post(NoticeText.TeamPolicy(TeamName + ": " + Describe(policy)));
        else Notices.Resolve("policy");
        // Handler exceptions are reported, not thrown, so a failing subscriber can't abort the
        // refresh.
        try { PolicyChanged?.Invoke(policy); } catch (Exception ex) { Safe.Report(ex, "policy changed"); }
    }

    public static string Describe(TeamPolicy p)
    {
        List<string> parts = new();
        if (p.NoFiles) parts.Add("no file transfer");
        if (p.NoClipboard) parts.Add("no clipboard");
        if (p.NoTerminal) parts.Add("no terminal");
        if (p.AlwaysAsk) parts.Add("always ask the person at the PC");
        if (p.IdleMinutes > 0) parts.Add($"idle sessions end after {p.IdleMinutes} min");
        if (p.RecordSessions) parts.Add("sessions recorded");
        // With NoFiles set and IdleMinutes 15 the result is "no file transfer, idle sessions end
        // after 15 min"; with nothing set it is "none".
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }

    sealed class PolicyReply { public TeamPolicy? Policy { get; set; } public string Team { get; set; } = ""; }

    // ------------------------------ mass-deployment enrollment ------------------------------

    public static string EnrollDir => Path.Combine(HlxPaths.MachineDir, "enroll");
    public static string EnrollFile => Path.Combine(EnrollDir, "token.txt");

    // Called from the background loop: an enroll token saved at install time.
    // A successful enrollment or a final refusal consumes the file.
    async static Task EnrollIfPendingAsync(Func<object> deviceInfo, CancellationToken ct)
    {
        if (!File.Exists(EnrollFile)) return;
        string token = (await File.ReadAllTextAsync(EnrollFile, ct).ConfigureAwait(false)).Trim();
        if (token.Length == 0) { TryDelete(EnrollFile); return; }
        using HttpResponseMessage resp = await Http.PostAsJsonAsync(
            $"{AccountSession.Server}/api/v1/devices/enroll", new { token, info = deviceInfo() }, Json, ct)
            .ConfigureAwait(false);
        EnrollReply? reply = null;
        // An unreadable body leaves reply null, so the status code alone decides below, and any
        // error text falls back to the status name.
        try { reply = await resp.Content.ReadFromJsonAsync<EnrollReply>(Json, ct).ConfigureAwait(false); } catch { }
        // Any status other than success, 400 or 403, such as a 5xx, keeps the file for the next
        // pass. A POST that throws also keeps it and reaches the loop's catch.
        if (resp.IsSuccessStatusCode && reply?.Ok == true)
        {
            TryDelete(EnrollFile);
            Log?.Invoke("This PC joined " + reply.Team + " (mass deployment)");
            Notices.Post(new Notice { Key = "enroll", Kind = NoticeKind.Success,
                Title = AccountSession.Language == "fr" ? "Ce PC a rejoint " + reply.Team : "This PC joined " + reply.Team });
        }
        else if ((int)resp.StatusCode is 400 or 403)
        {
            TryDelete(EnrollFile);   // invalid token or limit reached: don't retry forever
            Log?.Invoke("Could not join the team: " + (reply?.Error ?? resp.StatusCode.ToString()));
            Notices.Post(new Notice { Key = "enroll", Kind = NoticeKind.Error,
                Title = AccountSession.Language == "fr" ? "Ce PC n'a pas pu rejoindre l'équipe" : "This PC couldn't join the team",
                Body = reply?.Error ?? resp.StatusCode.ToString() });
        }
        else if (resp.IsSuccessStatusCode && reply is { Ok: false })
        {
            TryDelete(EnrollFile);
            Log?.Invoke("Could not join the team: " + reply.Error);
            Notices.Post(new Notice { Key = "enroll", Kind = NoticeKind.Error,
                Title = AccountSession.Language == "fr" ? "Ce PC n'a pas pu rejoindre l'équipe" : "This PC couldn't join the team",
                Body = reply.Error ?? "" });
        }
    }

    // The deployment token lands here, in a directory locked to SYSTEM + Administrators.
    public static void SaveDeployToken(string token)
    {
        token = token.Trim();
        // An empty token or one over 100 characters is dropped silently, which leaves any earlier
        // token file in place.
        if (token.Length == 0 || token.Length > 100) return;
        Directory.CreateDirectory(EnrollDir);
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // /inheritance:r removes inherited entries and /grant:r replaces existing grants.
                // This gives the two well-known SIDs full control that files (OI) and subfolders
                // (CI) inherit.
                var acl = new System.Diagnostics.ProcessStartInfo("icacls.exe",
                    "\"" + EnrollDir + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /Q")
                { UseShellExecute = false, CreateNoWindow = true };
                using System.Diagnostics.Process? p = System.Diagnostics.Process.Start(acl);
                // Waits up to ten seconds. If icacls fails to start or apply, the error is ignored
                // and the token is written anyway.
                p?.WaitForExit(10000);
            }
            catch { }
        }
        // The token is written after the ACL change, so the new file inherits the directory's
        // restricted permissions.
        File.WriteAllText(EnrollFile, token);
        FileLog.Write("deployment token saved: the PC joins the team when the service starts");
    }

    sealed class EnrollReply { public bool Ok { get; set; } public string? Team { get; set; } public string? Error { get; set; } }

    /// <summary>
    /// Delete errors are swallowed, so a token left behind is sent again on the next pass.
    /// </summary>
    static void TryDelete(string f) { try { File.Delete(f); } catch { } }
}
