using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// A limit the user sets on themselves. It warns rather than blocks.
/// </summary>
public static class DailyLimit
{
    /// <summary>
    /// 0 means no limit; the rest are minutes, from one to six hours.
    /// </summary>
    public static readonly int[] Choices = { 0, 60, 120, 180, 240, 360 };

    /// <summary>Warn shortly before the limit, not only once it's crossed.</summary>
    public const int WarnBefore = 15;

    /// <summary>
    /// What to say this poll, if anything. Each threshold is announced once — the caller keeps
    /// the last level so it doesn't repeat every time the total ticks up.
    /// </summary>
    public static int Check(double todayMinutes, int limit, int alreadyWarned)
    {
        if (limit <= 0) return 0;
        // Level 1 is within 15 minutes of the limit and level 2 is at or past it; with a 120
        // limit, 105 minutes gives 1 and 120 gives 2.
        int level = todayMinutes >= limit ? 2 : todayMinutes >= limit - WarnBefore ? 1 : 0;
        // Only a level higher than the one already warned is returned, so 1 then 2 each show once
        // and a lower level never repeats.
        return level > alreadyWarned ? level : 0;
    }

    /// <summary>Today's total: finished segments plus the session that's still running.</summary>
    public static double TodayMinutes(IEnumerable<PlaySegment> saved, DateTime now, double currentSessionMinutes)
        => saved.Where(s => s.Start.Date == now.Date).Sum(s => s.Minutes) + currentSessionMinutes;
}
