namespace TaltaVo.Services;

/// <summary>
/// An offer the server hands this client for confirmation — who is asking, and from where.
/// </summary>
public sealed class SessionOffer
{
    /// <summary>
    /// The required members must be set at construction; the rest may be absent.
    /// </summary>
    public required string SessionId { get; init; }
    public required string FromId { get; init; }
    public required string FromName { get; init; }
    public required string ViaRelay { get; init; }
    public string? Nonce { get; init; }
    public string? Proof { get; init; }
    public bool AccountTrusted { get; init; }
    public string? ViewerKey { get; init; }
    public string? AccountName { get; init; }
    /// <summary>
    /// The only settable member, so a refusal code can be attached after the offer is built.
    /// </summary>
    public string? DenyCode { get; set; }
    public int? MaxMinutes { get; init; }
    public string? BrowserKey { get; init; }
    /// <summary>Whether this offer is a browser asking, as opposed to a native client.</summary>
    public bool IsBrowser => BrowserKey is not null;
}

/// <summary>
/// The state of a viewer's attempt to open the direct path while the relay is already running.
/// </summary>
public sealed class ViewerDirectFirst
{
    public bool Udp = true;
    public System.Action<string>? Log;

    /// <summary>
    /// Called with the opened stream and further details; a true result marks the direct path as
    /// taken.
    /// </summary>
    public required Func<System.IO.Stream, string, string, string, Func<Task>, Task<bool>> TryStart;
    public bool Won;
    /// <summary>
    /// Holds whatever must stay alive for the direct path, disposed by its owner.
    /// </summary>
    public IDisposable? Keep;
}
