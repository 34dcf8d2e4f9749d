namespace TaltaVo.Services;

/// <summary>The host's relay connection.</summary>
public enum RelayState { Off, Connecting, Online, Unreachable }

/// <summary>How far a viewer's connection attempt has come.</summary>
public enum ConnectStage { Opening, Securing, Picture }

/// <summary>One file transfer's state.</summary>
public enum TransferState { Queued, Running, Paused, Done, Error, Cancelled }

/// <summary>The device presented a key other than the one remembered for it.</summary>
public sealed class HostKeyChangedException(string expected, string presented)
    : Exception("This device's security key has changed since the last connection (security code "
                + SessionCrypto.SecurityCode(presented) + "). Connect only if you know why, for example after a reinstall.")
{
    public string Expected { get; } = expected;
    public string Presented { get; } = presented;
}
