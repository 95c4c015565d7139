/*
 * Shows the game in an embedded WebView2 browser. Once the window has loaded, it initialises the
 * browser core, copies any given session cookies into its cookie store and then navigates. If
 * anything fails, the browser is hidden and the error message is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Hub.Wpf
{
    /// <summary>Окно встроенного браузера игры с предзаписанными куки (SSO-сессия).</summary>
    public partial class GameWebViewWindow : Window
    {
        private readonly IEnumerable<Cookie>? _cookies;

        public GameWebViewWindow(string title, string url, IEnumerable<Cookie>? cookies = null)
        {
            InitializeComponent();
            Title = title;
            _cookies = cookies;
            // The browser control is initialised only after the window has loaded.
            Loaded += async (_, _) => await InitializeAsync(url);
        }

        private async System.Threading.Tasks.Task InitializeAsync(string url)
        {
            try
            {
                // CoreWebView2 and its CookieManager stay unusable until this await completes.
                await Browser.EnsureCoreWebView2Async();
                if (_cookies != null)
                {
                    var manager = Browser.CoreWebView2.CookieManager;
                    foreach (var cookie in _cookies)
                    {
                        // AddOrUpdateCookie не трёт дубликат с тем же именем, но другим Path — на сервере 2 × Set-Cookie, и сессия не сматчится.
                        manager.DeleteCookiesWithDomainAndPath(cookie.Name, cookie.Domain, null);
                        var webCookie = manager.CreateCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
                        webCookie.IsHttpOnly = cookie.HttpOnly;
                        webCookie.IsSecure = cookie.Secure;
                        // SameSite is always Lax, whatever the source cookie carried.
                        webCookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
                        manager.AddOrUpdateCookie(webCookie);
                    }
                }
                // Navigation comes after the cookies are written, so the first request already
                // carries the session.
                Browser.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                Browser.Visibility = Visibility.Collapsed;
                ErrorText.Text = "Не удалось запустить встроенный браузер (WebView2): " + ex.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
        }
    }
}
