/*
 * An immutable record of another player's profile, with nullable optional text fields, read-only
 * library and playtime lists, and an optional presence.
 */
using System.Collections.Generic;

namespace Hub;

internal sealed record OtherProfile(
    string PublicId,
    string Nickname,
    bool Hidden,
    string? Banner,
    string? MemberSince,
    IReadOnlyList<string> Library,
    IReadOnlyList<ServerPlaytime> Playtime,
    string? Relation,
    FriendPresence? Presence);
