namespace Branetor.Services;

/// <summary>
/// Play streaks from the playtime ledger. Today not yet played doesn't break
/// the streak - the day's still young.
/// </summary>
public static class Streak
{
    public static (int Count, bool PlayedToday) Current()
    {
        // Sessions are reduced to distinct calendar dates, so several sessions on one day count
        // once.
        var days = Playtime.Load().Select(s => s.Start.Date).ToHashSet();
        DateTime today = DateTime.Today;
        bool playedToday = days.Contains(today);
        // If today has no session, counting starts from yesterday: played Mon–Wed and it's
        // Thursday morning gives 3, not 0.
        DateTime cursor = playedToday ? today : today.AddDays(-1);
        int count = 0;
        while (days.Contains(cursor))
        {
            count++;
            cursor = cursor.AddDays(-1);
        }
        return (count, playedToday);
    }
}
