namespace Branetor.Services;

/// <summary>A server the player was in or starred; LaunchLink rejoins that exact server.</summary>
public sealed record SavedServer(long PlaceId, long UniverseId, string Name, string JobId, string Note, DateTime At)
{
    public string LaunchLink => ServerFinder.JoinLink(PlaceId, JobId);
}
