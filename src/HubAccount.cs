/*
 * Holds the built-in desktop SSO settings and recognises when a configuration is the desktop one.
 */
namespace Hub;

/// <summary>Встроенная конфигурация SSO десктопного клиента.</summary>
internal static class HubAccount
{
    /// <summary>
    /// Only Issuer and ClientId are compared, so a config that differs just in scope or URLs still
    /// counts as desktop.
    /// </summary>
    public static bool IsDesktop(DalratroSsoInfo cfg)
        => cfg.Issuer == Desktop.Issuer && cfg.ClientId == Desktop.ClientId;

    public static readonly DalratroSsoInfo Desktop = new()
    {
        Issuer = "https://auth.portal.example/",
        AuthorizeUrl = "https://auth.portal.example/oauth2/auth",
        TokenUrl = "https://auth.portal.example/oauth2/token",
        ClientId = "YOUR_CLIENT_ID",
        Audience = "YOUR_API_AUDIENCE",
        Scope = "openid profile offline_access hub:profile:read",
        RedirectPath = "/callback",
    };
}
