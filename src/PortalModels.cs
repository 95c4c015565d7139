using System.Text.Json.Serialization;

namespace Hub;

/// <summary>
/// Tooltip stat block; every field defaults to zero when the JSON leaves it out.
/// </summary>
internal sealed class ItemTipStats
{
    [JsonPropertyName("strength")]   public double Strength   { get; set; }
    [JsonPropertyName("strengthUp")] public double StrengthUp { get; set; }
    [JsonPropertyName("agility")]    public double Agility    { get; set; }
    [JsonPropertyName("agilityUp")]  public double AgilityUp  { get; set; }
    [JsonPropertyName("stamina")]    public double Stamina    { get; set; }
    [JsonPropertyName("staminaUp")]  public double StaminaUp  { get; set; }

    [JsonPropertyName("perStrength")] public double PerStrength { get; set; }
    [JsonPropertyName("perAgility")]  public double PerAgility  { get; set; }
    [JsonPropertyName("perStamina")]  public double PerStamina  { get; set; }

    [JsonPropertyName("maxLevel")]    public int    MaxLevel    { get; set; }
    [JsonPropertyName("maxStrength")] public double MaxStrength { get; set; }
    [JsonPropertyName("maxAgility")]  public double MaxAgility  { get; set; }
    [JsonPropertyName("maxStamina")]  public double MaxStamina  { get; set; }
}

// An item whose name and tip description can be switched to another locale.
// NameRu keeps the name as shipped so the picker can re-run.
internal abstract class LocalizedItem
{
    /// <summary>
    /// Ignored by the serializer, so it is filled only by the locale picker and never by the portal
    /// response.
    /// </summary>
    [JsonIgnore] internal string? NameRu;

    /// <summary>
    /// Keyed by locale code; null or missing means only the shipped name is available.
    /// </summary>
    [JsonPropertyName("names")] public Dictionary<string, string>? Names { get; set; }
    [JsonPropertyName("tip")]   public ItemTip?                    Tip   { get; set; }
    /// <summary>
    /// Overwritten in place by the locale picker; the shipped value survives in NameRu.
    /// </summary>
    [JsonPropertyName("name")]  public string                      Name  { get; set; } = "";
}

internal sealed record PortalStore(
    bool                        Registered,
    IReadOnlyList<PortalWallet> Wallets,
    IReadOnlyList<StoreShelf>   Stores);

internal sealed record PortalInventory(
    bool                      Registered,
    IReadOnlyList<PortalItem> Items);
