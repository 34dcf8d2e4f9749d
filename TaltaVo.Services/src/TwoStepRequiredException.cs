namespace TaltaVo.Services;
/// <summary>
/// The host requires the two-step handshake.
/// </summary>
public sealed class TwoStepRequiredException(bool wrong, string message) : Exception(message)
{
    /// <summary>
    /// Tells a missing second step apart from a wrong one.
    /// </summary>
    public bool Wrong { get; } = wrong;
}

/// <summary>A refusal the server named.</summary>
public sealed class ConnectRefusedException : InvalidOperationException
{
    public ConnectRefusedException(string code, string message) : base(message)
    {
        Code = code;
        // Starts empty rather than null, so readers can enumerate it without a null check.
        Holders = Array.Empty<string>();
    }

    public string Code { get; }

    public string? Plan { get; init; }
    public int? Max { get; init; }
    public bool? Paid { get; init; }
    public IReadOnlyList<string> Holders { get; init; }

    /// <summary>Whether the code names the plan's limit.</summary>
    public bool IsPlanLimit => Code == "limit";
}
