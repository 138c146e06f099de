namespace Branetor.Services;

/// <summary>
/// A gentle prompt to take a break, once every so many minutes of one session.
/// </summary>
public static class BreakReminder
{
    /// <summary>
    /// 0 means off; the rest are minutes between reminders.
    /// </summary>
    public static readonly int[] Choices = { 0, 30, 45, 60, 90, 120 };

    /// <summary>
    /// The stretch number to remind about now (1 after the first interval, 2 after the second...),
    /// or 0 when it's off or that stretch was already shown.
    /// </summary>
    public static int Due(TimeSpan played, int everyMinutes, int lastShown)
    {
        if (everyMinutes <= 0) return 0;
        int stretch = (int)(played.TotalMinutes / everyMinutes);
        return stretch > lastShown ? stretch : 0;
    }

    public static string Message(TimeSpan played) =>
        $"You've been playing for {Playtime.Hours(played.TotalMinutes)}";
}
