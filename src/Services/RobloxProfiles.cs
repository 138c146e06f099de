/*
 * Declares two value-equal records holding badge and community details.
 */
using System.Net.Http.Json;

namespace Branetor.Services;

public sealed record RobloxBadge(long Id, string Name, string Icon);
public sealed record RobloxCommunity(long Id, string Name, string Role, int Members);
