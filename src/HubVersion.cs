/*
 * Holds the hub's current version as a constant string.
 */
namespace Hub;

internal static class HubVersion
{
    public const string Current = "1.0.39";
}
