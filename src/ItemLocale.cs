/*
 * Rewrites Name and Tip.Description in place for every store product, every item inside a
 * product's bundle, and every inventory item. The shipped text is saved in NameRu and
 * DescriptionRu on the first pass, so a later call with another locale starts from the original
 * text rather than from an earlier translation.
 */
namespace Hub;

// Picks each item's name and tip description for the requested locale,
// falling back to the text as shipped (Russian) when no translation exists.
internal static class ItemLocale
{
    public static void Apply(PortalStore? store, string locale)
    {
        foreach (var product in store?.Stores.SelectMany(s => s.Items) ?? [])
        {
            Apply(product, locale);
            foreach (var setItem in product.Set) Apply(setItem, locale);
        }
    }

    public static void Apply(PortalInventory? inventory, string locale)
    {
        foreach (var item in inventory?.Items ?? [])
            Apply(item, locale);
    }

    private static void Apply(LocalizedItem item, string locale)
    {
        item.NameRu ??= item.Name;
        item.Name = Pick(item.Names, locale) ?? item.NameRu;
        if (item.Tip is { } tip)
        {
            // A missing description is saved as an empty string so that a later ??= cannot save a
            // translation in its place. The next line turns that empty string back into null.
            tip.DescriptionRu ??= tip.Description ?? "";
            tip.Description = Pick(tip.Descriptions, locale) ?? (tip.DescriptionRu == "" ? null : tip.DescriptionRu);
        }
    }

    /// <summary>
    /// Returns null for "ru", for a missing dictionary or key, and for blank text, so the caller
    /// falls back to the shipped text.
    /// </summary>
    private static string? Pick(Dictionary<string, string>? values, string locale)
        => locale != "ru" && values is not null
           && values.TryGetValue(locale, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v : null;
}
