/*
 * Records the file paths an update produced and whether anything changed.
 */
namespace Hub;

internal sealed record UpdateResult(string? SwfPath, string LauncherPath, string PlayerPath, bool AnythingChanged);
