/*
 * Outcome of a store write, plus optional details from the portal.
 */
namespace Hub;

internal sealed record PortalStoreResult(PortalStoreOutcome Outcome, string? Error, string? Message, string? ItemId, long? Balance, int Queued);
