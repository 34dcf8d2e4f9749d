/*
 * Maps a plan name to its device and session limits and its display label. Any unrecognised name
 * gets the free tier's values.
 */
namespace TaltaVo.Core.Protocol;

/// <summary>The account plans and the limits each one grants.</summary>
public static class Plans
{
    public const string Personal = "personal";
    public const string Pro = "pro";
    public const string Team = "team";
    public const string Business = "business";
    public const int FreeSessions = 2;
    public const int FreeSessionMinutes = 30;

    /// <summary>
    /// An override replaces the plan's value outright. Business scales with seats, so 15 seats
    /// gives max(1000, 1500) = 1500.
    /// </summary>
    public static int MaxDevices(string plan, int seats, int? overrideValue = null)
        => overrideValue ?? plan switch
        {
            Pro => 100,
            Team => 300,
            Business => Math.Max(1000, seats * 100),
            _ => 3,
        };

    /// <summary>
    /// Seats below 1 count as 1, so Team with 0 seats still gets 2 sessions, and 5 seats give 10.
    /// </summary>
    public static int MaxSessions(string plan, int seats) => plan switch
    {
        Pro => 3,
        Team or Business => Math.Max(1, seats) * 2,
        _ => FreeSessions,
    };

    public static string Label(string plan) => plan switch
    {
        Pro => "Pro",
        Team => "Team",
        Business => "Business",
        _ => "Personal",
    };
}
