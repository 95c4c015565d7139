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

/// <summary>
/// An item's tooltip text and stats as the portal sends them.
/// </summary>
internal sealed class ItemTip
{
    [JsonPropertyName("description")]  public string?                     Description  { get; set; }
    /// <summary>
    /// The description as shipped, kept by the locale picker; never read from the portal.
    /// </summary>
    [JsonIgnore]                       public string?                     DescriptionRu { get; set; }
    [JsonPropertyName("descriptions")] public Dictionary<string, string>? Descriptions { get; set; }
    [JsonPropertyName("type")]         public string                      Type         { get; set; } = "";
    [JsonPropertyName("stats")]        public ItemTipStats?               Stats        { get; set; }
}

/// <summary>One shelf of the portal store with its products.</summary>
internal sealed class StoreShelf
{
    [JsonPropertyName("code")]  public string             Code  { get; set; } = "";
    [JsonPropertyName("name")]  public string             Name  { get; set; } = "";
    [JsonPropertyName("items")] public List<StoreProduct> Items { get; set; } = new();
}

internal sealed class StoreProduct : LocalizedItem
{
    [JsonPropertyName("id")]          public int                  Id          { get; set; }
    [JsonPropertyName("description")] public string?              Description { get; set; }
    [JsonPropertyName("icon")]        public string?              Icon        { get; set; }
    [JsonPropertyName("image")]       public string?              Image       { get; set; }
    [JsonPropertyName("frame")]       public int?                 Frame       { get; set; }
    [JsonPropertyName("categories")]  public List<string>         Categories  { get; set; } = new();
    [JsonPropertyName("prices")]      public List<StorePrice>     Prices      { get; set; } = new();
    [JsonPropertyName("servers")]     public List<StoreServer>    Servers     { get; set; } = new();
    /// <summary>The items a bundle holds; empty for a single item.</summary>
    [JsonPropertyName("set")]         public List<StoreSetItem>   Set         { get; set; } = new();
}

/// <summary>A price in one currency; FullPrice is the price before a discount.</summary>
internal sealed class StorePrice
{
    [JsonPropertyName("currency")]  public string Currency  { get; set; } = "";
    [JsonPropertyName("price")]     public long   Price     { get; set; }
    [JsonPropertyName("fullPrice")] public long?  FullPrice { get; set; }
    [JsonPropertyName("name")]      public string Name      { get; set; } = "";
}

/// <summary>A game server a product can be delivered to.</summary>
internal sealed class StoreServer
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

internal sealed class StoreSetItem : LocalizedItem
{
    [JsonPropertyName("amount")] public long Amount { get; set; }
    [JsonPropertyName("frame")]  public int? Frame  { get; set; }
}

/// <summary>An item the player owns on the portal, waiting to be sent to a game or already sent.</summary>
internal sealed class PortalItem : LocalizedItem
{
    [JsonPropertyName("id")]         public string               Id         { get; set; } = "";
    [JsonPropertyName("status")]     public string               Status     { get; set; } = "";
    [JsonPropertyName("server")]     public string               Server     { get; set; } = "";
    [JsonPropertyName("serverName")] public string?              ServerName { get; set; }
    [JsonPropertyName("icon")]       public string?              Icon       { get; set; }
    [JsonPropertyName("frame")]      public int?                 Frame      { get; set; }
    [JsonPropertyName("amount")]     public long                 Amount     { get; set; }
    [JsonPropertyName("created")]    public DateTimeOffset?      Created    { get; set; }
    [JsonPropertyName("transfer")]   public PortalItemTransfer?  Transfer   { get; set; }
}

internal sealed class PortalItemTransfer
{
    [JsonPropertyName("status")]      public string? Status      { get; set; }
    [JsonPropertyName("completedAt")] public string? CompletedAt { get; set; }
}
