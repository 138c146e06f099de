namespace Branetor.Services;

/*
    A server that a game was joined on - the person you are with, what they are playing, and the
    address to rejoin them.

    Rejoining is by place and job id rather than by user, so several people can share a server.
*/
public sealed record GameActivity(long PlaceId, long UniverseId, long UserId, string JobId,
    DateTime Joined, string ServerIp = "")
{
    /// <summary>
    /// The job id goes straight into the link as it stands.
    /// </summary>
    public string ServerLink => $"roblox://experiences/start?placeId={PlaceId}&gameInstanceId={JobId}";
}
