using System.Security.Cryptography;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

public sealed partial class ViewerClient
{
    /// <summary>
    /// Asks the relay for <paramref name="targetId"/> with a proof of the password, waits for the
    /// host's answer, then runs the session over a second relay connection joined to the host's.
    /// The control connection stays open for the length of the session.
    /// </summary>
    private async Task ConnectViaRelayCoreAsync(string relayHost, int relayPort, LocalIdentity me, string targetId,
                                                string? auth, CancellationToken ct, string? expectedHostKey)
    {
        RaiseStage(ConnectStage.Opening);
        targetId = targetId.Replace(" ", "");
        // The fleet is tried box by box, last good first; the last failure is the one reported.
        var fleet = RelayDefaults.Expand(relayHost, relayPort);
        RelayLink? control = null;
        for (int i = 0; control is null; i++)
        {
            try { control = await RelayLink.OpenAsync(fleet[i].Host, fleet[i].Port, ct).ConfigureAwait(false); }
            catch (Exception) when (i < fleet.Count - 1 && !ct.IsCancellationRequested) { continue; }
            (relayHost, relayPort) = fleet[i];
            RelayDefaults.NoteGood(relayHost);
        }
        try
        {
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            await control.SendAsync(new ControlMessage
            {
                T = RelayProtocol.Connect, Id = me.TaltaVoId, DeviceId = me.DeviceId.ToString(), Name = me.DeviceName,
                Target = targetId, Nonce = nonce,
                Proof = string.IsNullOrEmpty(auth) ? null : PasswordProof.Make(auth, nonce, targetId),
                Key = SessionCrypto.Fingerprint(SessionCrypto.DeviceCertificate()),
                Account = await AccountSession.AccessTokenAsync(ct).ConfigureAwait(false),
            }, ct).ConfigureAwait(false);
            // The host's answer can wait on its user, so it has no budget of its own.
            var r = await control.ReceiveAsync(ct).ConfigureAwait(false);
            if (r.T != RelayProtocol.Result || r.Ok != true || string.IsNullOrEmpty(r.SessionId))
                throw Refusal(r, targetId);
            var data = await RelayLink.AttachAsync(relayHost, relayPort, r.SessionId, RelayProtocol.RoleViewer, ct)
                                      .ConfigureAwait(false);
            ShareService.TuneSocket(data.Tcp);
            _client = data.Tcp;
            _relayKeep = control;
            RelaySessionId = r.SessionId;
            Route = "Relay";
            HostName = targetId;
            FileLog.Write($"Viewer → {targetId}: relay session {r.SessionId}");
            // The host has already said yes, so its half of the handshake is due at once.
            await StartAsync(data.Tls, ct, expectedHostKey, null, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        }
        catch
        {
            control.Dispose();
            if (_relayKeep == control) _relayKeep = null;
            throw;
        }
    }

    /// <summary>The exception for a result that is not an accept.</summary>
    private static Exception Refusal(ControlMessage r, string targetId)
    {
        var code = r.Code ?? "denied";
        switch (code)
        {
            case "totp": return new TwoStepRequiredException(false, "This PC asks for its two-step code.");
            case "badcode": return new TwoStepRequiredException(true, "Wrong password or two-step code.");
            case "offline":
                return new InvalidOperationException(
                    $"{LocalIdentity.Formatted(targetId)} is not online: no PC with this ID is connected right now.");
            case "denied": return new InvalidOperationException("The remote PC refused the session.");
        }
        var rex = new ConnectRefusedException(code, r.Reason ?? "The TaltaVo network refused the connection.")
        {
            Plan = r.Plan, Max = r.Max, Paid = r.Paid, Holders = r.Holders ?? [],
        };
        TellRefused(rex, targetId);
        return rex;
    }
}
