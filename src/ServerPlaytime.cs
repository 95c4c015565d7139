namespace Hub;

/// <summary>
/// Game time on one server: seconds played, and when it was last played.
/// </summary>
internal sealed record ServerPlaytime(string Game, long Seconds, DateTimeOffset LastPlayedAt);
