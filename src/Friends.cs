/*
 * Immutable records for a player's friend state: FriendsData bundles friends and incoming and
 * outgoing requests, each built around a FriendPlayer holding a public id and nickname.
 */
using System;
using System.Collections.Generic;

namespace Hub;

internal sealed record FriendPlayer(string PublicId, string Nickname);

internal sealed record FriendPresence(string State, string Game);

internal sealed record FriendEntry(FriendPlayer Player, DateTimeOffset Since, FriendPresence? Presence);

internal sealed record FriendRequestEntry(FriendPlayer Player, DateTimeOffset At);

internal sealed record FriendsData(
    IReadOnlyList<FriendEntry> Friends,
    IReadOnlyList<FriendRequestEntry> Incoming,
    IReadOnlyList<FriendRequestEntry> Outgoing)
{
    /// <summary>
    /// A shared instance whose three lists are zero-length arrays, so callers can iterate it
    /// without null checks.
    /// </summary>
    public static readonly FriendsData Empty = new(Array.Empty<FriendEntry>(), Array.Empty<FriendRequestEntry>(), Array.Empty<FriendRequestEntry>());
}

/// <summary>How a friend request ended: befriended at once, sent and waiting, or refused.</summary>
internal enum FriendAddResult
{
    Friend,
    Outgoing,
    NotFound,
    Self,
    Exists,
    Limit,
    Failed,
}
