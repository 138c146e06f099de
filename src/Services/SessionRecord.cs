namespace Branetor.Services;

/// <summary>
/// One Roblox session as the monitor measured it; kept in sessions.json by SessionHistory.
/// </summary>
public sealed class SessionRecord
{
    public DateTime Start { get; set; }
    public double Minutes { get; set; }
    public double AvgCpu { get; set; }
    public double PeakCpu { get; set; }
    public double AvgRamMb { get; set; }
    public double PeakRamMb { get; set; }
    /// <summary>The boosts that were on, as SessionMonitor.DescribeBoosts wrote them.</summary>
    public string Boosts { get; set; } = "";
    public List<long> UniverseIds { get; set; } = new();
    /// <summary>Names of UniverseIds, in the same order, once resolved.</summary>
    public List<string> Games { get; set; } = new();
}
