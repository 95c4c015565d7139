/*
 * Hosts one game page in WebView2 and sets its cookies before the first navigation, so the site
 * sees a signed-in user. The allowlist is built in the constructor from the page's own site plus
 * the shared sites. It then gates top-level navigations, while subframes are checked only by
 * scheme. Links that are blocked, and every popup, are handed to the default system browser. All
 * windows share one lazily created WebView2 environment over a single user data folder. Before
 * that environment is first created, a profile left beside the executable is copied into the data
 * folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Hub.Wpf;
using Hub.Wpf.Views;
using Microsoft.Web.WebView2.Core;
using WpfWindow = System.Windows.Window;

namespace Hub.Wpf.Views;

/// <summary>
/// Window with an embedded game service page.
/// When cookies are supplied, the WebView2 session is initialised with them so that the page
/// recognises the user without an additional login. Only the page's own site and the shared
/// sites may be opened in this window: any navigation or window opening outside the allowed
/// sites is cancelled and the address opens in the system browser.
/// </summary>
public partial class GameWebViewWindow : WpfWindow
{
    /// <summary>
    /// Holds two-label sites as returned by Site, compared case-insensitively, so subdomains match
    /// through IsAllowed.
    /// </summary>
    private readonly HashSet<string> _allowedSites = new(StringComparer.OrdinalIgnoreCase);
    private readonly IEnumerable<Cookie>? _cookies;

    // ASFW_ANY: any process may take the foreground
    private const int AsfwAny = -1;

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int processId);

    // Sites always allowed in addition to the page's own site.
    // Anything else, shared links and ad redirects included, goes to the system browser
    private static readonly string[] SharedSites = new[] { "launcher-portal.example" };

    public GameWebViewWindow(
        string title, string url,
        IEnumerable<Cookie>? cookies = null, string? icon = null, string? appId = null)
    {
        InitializeComponent();
        Title = title;
        _cookies = cookies;

        if (icon != null)
        {
            // A bad icon path is only logged, and the window keeps its default icon.
            try { Icon = BitmapFrame.Create(new Uri(icon, UriKind.Absolute)); }
            catch (Exception e) { HubLog.Write("game window icon: " + e.Message); }
        }

        // Separate games are separate taskbar buttons, each with its own identity.
        if (appId != null)
            SourceInitialized += (_, _) =>
                TaskbarIdentity.Set(new System.Windows.Interop.WindowInteropHelper(this).Handle, appId);

        // The page's own site goes on the allowlist, as do the shared sites.
        if (Uri.TryCreate(url, UriKind.Absolute, out var pageUri))
            _allowedSites.Add(Site(pageUri.Host));
        foreach (var site in SharedSites)
            _allowedSites.Add(site);

        // InitializeAsync catches its own exceptions, so this async handler doesn't fault.
        Loaded += async (_, _) => await InitializeAsync(url);
    }

    // one environment for every game window: WebView2 allows only one environment per user data folder
    static Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// Caches the Task rather than the result, so windows opening at the same time await one
    /// creation. InitializeAsync clears it on failure so the next window retries.
    /// </summary>
    static Task<CoreWebView2Environment> SharedEnvironmentAsync()
        => _environment ??= CreateEnvironmentAsync();

    static async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        var userDataFolder = Path.Combine(HubDataPaths.Local, "WebView2");
        // Runs on the thread pool so the file copying doesn't block the UI. It has to finish
        // before the environment claims the folder.
        await Task.Run(() => MigrateLegacyProfile(userDataFolder));
        return await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
    }

    /// <summary>
    /// one-time move of the profile from its old location next to the executable
    /// (&lt;exe&gt;.WebView2) into the data folder.
    /// Best effort: a failed copy leaves the old data untouched and WebView2
    /// simply starts with a fresh profile
    /// </summary>
    static void MigrateLegacyProfile(string folder)
    {
        try
        {
            var exePath = Environment.ProcessPath;
            // An existing data folder counts as migrated, whether a copy or WebView2 itself
            // created it. A leftover legacy folder is therefore never copied twice.
            if (exePath == null || Directory.Exists(folder)) return;   // none, or already migrated
            var legacy = exePath + ".WebView2";
            if (!Directory.Exists(legacy)) return;

            _profileCopyIncomplete = false;
            CopyProfile(legacy, folder);
            if (_profileCopyIncomplete)
            {
                HubLog.Write("webview: профиль перенесён не полностью, старый оставлен: " + legacy);
                return;
            }
            HubLog.Write("webview: профиль перенесён из " + legacy);
            // Deleted only after the copy step. If deletion fails the old folder stays, but the
            // check above prevents another migration.
            try { Directory.Delete(legacy, true); }
            catch (Exception e) { HubLog.Write("webview: старый профиль не удалён: " + e.Message); }
        }
        catch (Exception e) { HubLog.Write("webview: перенос профиля не удался: " + e.Message); }
    }

    static void CopyProfile(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Each file is copied on its own, so a locked or unreadable file is skipped without
        // stopping the rest.
        foreach (var file in Directory.EnumerateFiles(from))
            try { File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true); } catch { _profileCopyIncomplete = true; }

        foreach (var dir in Directory.EnumerateDirectories(from))
        {
            var name = Path.GetFileName(dir);
            // Matched by name at every depth, case-insensitively. A skipped folder's whole subtree
            // is left behind.
            if (!SkippedProfileDirs.Contains(name))
                CopyProfile(dir, Path.Combine(to, name));
        }
    }

    // set when a file could not be copied, so the legacy profile is kept
    static bool _profileCopyIncomplete;

    // bulky and machine-local: rebuilt on demand, not worth the copy or disk
    static readonly HashSet<string> SkippedProfileDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cache", "Code Cache", "GPUCache", "GrShaderCache", "ShaderCache",
        "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache", "Crashpad",
        "CacheStorage", "ScriptCache"
    };

    /// <summary>
    /// the site a link points to (the last two labels of the host);
    /// subdomains are allowed too, so the page bouncing back to www works
    /// </summary>
    static string Site(string host)
    {
        var parts = host.Split('.');
        return parts.Length >= 2 ? parts[^2] + "." + parts[^1] : host;
    }

    static bool IsWeb(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp;

    // intent check, not a security boundary: the system-browser fallback
    // handles everything else
    bool IsAllowed(Uri uri)
        => IsWeb(uri) && _allowedSites.Any(site =>
            uri.Host.Equals(site, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + site, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Scheme names from Uri are lowercase, so these exact matches hold. Such in-page URLs pass
    /// without an allowlist check.
    /// </summary>
    static bool IsInternal(Uri uri) => uri.Scheme is "about" or "data" or "blob";

    static void OpenInSystemBrowser(Uri target)
    {
        // Non-web schemes, such as mailto or custom protocol links, are dropped silently and never
        // launched.
        if (!IsWeb(target)) return;
        try
        {
            // let the browser bring its window to the foreground
            AllowSetForegroundWindow(AsfwAny);
            // UseShellExecute is needed for a URL to open through the user's default handler
            // rather than be run as a file.
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }

    async Task InitializeAsync(string url)
    {
        try
        {
            var environment = await SharedEnvironmentAsync();
            await Browser.EnsureCoreWebView2Async(environment);
            var core = Browser.CoreWebView2;

            core.Settings.AreDevToolsEnabled = false;
            // inbound page-to-host messages have no handler: never enable
            // without a validated one
            core.Settings.IsWebMessageEnabled = false;
            // no host objects exposed to pages opened in this window
            core.Settings.AreHostObjectsAllowed = false;

            core.NewWindowRequested += (_, e) =>
            {
                // Always handled, so no popup window is ever created here, even for allowed sites.
                // The target opens in the system browser instead.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var requested))
                    OpenInSystemBrowser(requested);
            };

            core.NavigationStarting += (_, e) =>
            {
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                    && (IsInternal(uri) || IsAllowed(uri)))
                    return;

                // Only scheme and host are logged, never the path or query.
                e.Cancel = true;
                HubLog.Write("webview: переход заблокирован ("
                    + (uri != null ? uri.Scheme + "://" + uri.Host : "некорректный адрес") + ")");
                if (uri != null)
                    OpenInSystemBrowser(uri);
            };

            // subframes are limited to web and internal schemes
            core.FrameNavigationStarting += (_, e) =>
            {
                // Subframes may load any http or https host, unlike top-level navigation, so
                // embedded content from other sites still works.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                    && (IsInternal(uri) || IsWeb(uri)))
                    return;
                e.Cancel = true;
                HubLog.Write("webview: переход фрейма заблокирован ("
                    + (uri?.Scheme ?? "некорректный адрес") + ")");
            };

            if (_cookies != null)
            {
                var manager = core.CookieManager;
                foreach (var cookie in _cookies)
                {
                    // Removes any stored cookie with the same name and domain first, whatever its
                    // path, so the supplied value replaces a stale one.
                    manager.DeleteCookiesWithDomainAndPath(cookie.Name, cookie.Domain, null);
                    var inCookie = manager.CreateCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
                    inCookie.IsHttpOnly = cookie.HttpOnly;
                    inCookie.IsSecure = cookie.Secure;
                    // SameSite is always Lax, whatever the source cookie carried.
                    inCookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
                    manager.AddOrUpdateCookie(inCookie);
                }
            }

            // Called only after cookies and handlers are in place, so the first request carries
            // the session and is already filtered.
            core.Navigate(url);
        }
        catch (Exception e)
        {
            // Clears the cached environment so the next window retries creating it rather than
            // reusing a failed Task.
            _environment = null;
            HubLog.Write("webview: не удалось запустить", e);
            Browser.Visibility = Visibility.Collapsed;
            ErrorText.Text = "Не удалось запустить встроенный браузер (WebView2): " + e.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
