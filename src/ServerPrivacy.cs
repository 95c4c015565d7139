namespace Hub;

/// <summary>Per-server privacy settings.</summary>
internal sealed record ServerPrivacy(string Visibility, bool Playtime, bool Online, bool Characters);
