/*
 * Declares two result enumerations, one for portal transfers and one for portal store calls, each
 * numbered from zero in declaration order.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hub;

/// <summary>
/// No member sets a value, so a default or unassigned value of this type reads as Completed.
/// </summary>
internal enum PortalTransferOutcome
{
    Completed,
    Processing,
    NoCharacter,
    Insufficient,
    Rejected,
    RateLimited,
    Unauthorized,
    Banned,
    Unavailable,
    Unknown,
}

internal enum PortalStoreOutcome
{
    Ok,
    Insufficient,
    Rejected,
    NotRegistered,
    NotFound,
    AlreadySent,
    Unauthorized,
    Banned,
    RateLimited,
    Unavailable,
    Unknown,
    Network,
    Timeout,
    Unreachable,
    TooSlow,
}
