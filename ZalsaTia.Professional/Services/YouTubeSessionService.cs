using System.IO;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace ZalsaTia.Professional.Services;

/// <summary>
/// Reads and clears the YouTube sign-in kept in the WebView2 profile that the sign-in window, the
/// search preview and the players share.
/// </summary>
public sealed class YouTubeSessionService
{
    /// <summary>
    /// Cookies that exist only while a Google account is signed in to YouTube.
    /// </summary>
    private static readonly string[] LoginCookieNames = ["LOGIN_INFO", "SAPISID", "__Secure-3PAPISID"];

    /// <summary>
    /// The sign-in window opens youtube.com/account: signed out, YouTube redirects to the Google
    /// sign-in pages, so only an https YouTube page under /account counts as signed in.
    /// </summary>
    public static bool IsSignedInUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               (uri.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)) &&
               uri.AbsolutePath.StartsWith("/account", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> IsSignedInAsync()
    {
        var controller = await CreateHiddenControllerAsync();
        try
        {
            var cookies = await controller.CoreWebView2.CookieManager.GetCookiesAsync("https://www.youtube.com");
            return cookies.Any(cookie => LoginCookieNames.Contains(cookie.Name, StringComparer.Ordinal));
        }
        finally
        {
            controller.Close();
        }
    }

    /// <summary>
    /// Signs out by deleting every cookie of the shared profile, which holds only YouTube and
    /// Google sessions.
    /// </summary>
    public async Task ClearSessionAsync()
    {
        var controller = await CreateHiddenControllerAsync();
        try
        {
            controller.CoreWebView2.CookieManager.DeleteAllCookies();
        }
        finally
        {
            controller.Close();
        }
    }

    /// <summary>
    /// The cookie manager belongs to a browser instance, so an invisible one is hosted in the
    /// program's main window for the call, on the shared profile folder.
    /// </summary>
    private static async Task<CoreWebView2Controller> CreateHiddenControllerAsync()
    {
        Directory.CreateDirectory(AppPaths.WebView2UserDataFolderPath);
        var environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebView2UserDataFolderPath);
        var host = Application.Current.MainWindow
            ?? throw new InvalidOperationException("The YouTube session can be read only while the program window is open.");
        var controller = await environment.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(host).EnsureHandle());
        controller.IsVisible = false;
        return controller;
    }
}
