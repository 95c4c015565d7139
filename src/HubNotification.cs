/*
 * Holds one notification's display data, with a default for every text field. FormatTime shows its
 * time shifted to UTC+3 in a pattern chosen for the locale, or returns an empty string when
 * ShowTime is false.
 */
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>Уведомление Hub; время показывается по UTC+3.</summary>
internal sealed class HubNotification
{
    public string Key { get; init; } = "";
    public string Tag { get; init; } = "";
    public string TagColor { get; init; } = "#808080";
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    public bool ShowTime { get; init; } = true;
    public string Url { get; init; } = "";
    public string EventCode { get; init; } = "";
    public string GameKey { get; init; } = "";
    public HubNotificationKind Kind { get; init; }
    public DateTimeOffset Time { get; init; }

    public string FormatTime(string locale) =>
        ShowTime
            ? Time.ToOffset(TimeSpan.FromHours(3)).ToString(
                HubText.Pick(locale, "dd.MM.yyyy 'в' HH:mm",
                    "dd.MM.yyyy 'at' HH:mm", "yyyy-MM-dd HH:mm"),
                System.Globalization.CultureInfo.InvariantCulture)
            : "";
}

internal enum HubNotificationKind
{
    Update,
    GameUpdate,
    Notice,
    Event,
    News,
    PatchReview,
    PatchComment,
}
