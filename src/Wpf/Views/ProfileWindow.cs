/*
 * Plain data classes describing the user's own profile, another user's profile, the games listed
 * in them and rows of the achievements table; all properties are init-only, and required ones must
 * be set in the object initializer.
 */
using System.Windows;
using System.Windows.Controls;

namespace Hub.Wpf.Views;

/// Игра в профиле.
internal sealed class ProfileGame
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public DateTimeOffset? LastLaunch { get; init; }
    public TimeSpan Playtime { get; init; }
    public bool Playing { get; init; }
    public string? LastEvent { get; init; }
}

/// Строка таблицы наград.
internal sealed class ProfileAchievement
{
    /// <summary>
    /// Null when the row has no place.
    /// </summary>
    public int? Place { get; init; }
    public required string Event { get; init; }
    public required string Detail { get; init; }
    public int Rewards { get; init; }
    public long When { get; init; }
}

/// Собственный профиль: шапка + сводка, последние игры и таблица достижений.
internal sealed class ProfileData
{
    public bool SignedIn { get; init; }
    public bool Tester { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Shows a dash until a balance is supplied.
    /// </summary>
    public string HCoin { get; init; } = "—";
    public int EventsWithRewards { get; init; }
    public int Rewards { get; init; }
    /// <summary>
    /// Lists default to empty, so code reading a profile built without them gets no entries rather
    /// than null.
    /// </summary>
    public List<ProfileGame> Games { get; init; } = new();
    public List<ProfileAchievement> Achievements { get; init; } = new();
    public string PublicUrl { get; init; }
    public FriendsData Friends { get; init; }
}

/// Чужой профиль: без таблицы достижений.
internal sealed class OtherProfileData
{
    public required string PublicId { get; init; }
    public required string Name { get; init; }
    public bool Hidden { get; init; }
    /// Ключ картинки-плашки.
    public string? BannerKey { get; init; }
    public string? MemberSince { get; init; }
    public bool PlaytimeVisible { get; init; }
    public string? Presence { get; init; }
    public List<ProfileGame> Games { get; init; } = new();
    /// <summary>
    /// Defaults to none when no relation is given.
    /// </summary>
    public string Relation { get; init; } = "none";
}
