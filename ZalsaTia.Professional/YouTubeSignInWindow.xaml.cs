/*
 * Hosts a WebView2 browser on the YouTube account page so the user can sign in, and reports
 * success through DialogResult. The browser uses the shared WebView2 user data folder as its
 * profile, so the sign-in state is kept on disk there. After each navigation, the current URL is
 * checked with YouTubeSessionService.IsSignedInUrl, and the result sets IsSignedIn and enables or
 * disables the Done button.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Windows;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class YouTubeSignInWindow : Window
{
    public YouTubeSignInWindow()
    {
        InitializeComponent();
        Loaded += YouTubeSignInWindow_Loaded;
    }

    public bool IsSignedIn { get; private set; }

    private async void YouTubeSignInWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.WebView2UserDataFolderPath);
            // The creation properties must be set before EnsureCoreWebView2Async, because they
            // apply only when the core is created.
            SignInWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = AppPaths.WebView2UserDataFolderPath
            };
            await SignInWebView.EnsureCoreWebView2Async();
            SignInWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The handler is attached before Source is set, so the first navigation to the account
            // page is observed.
            SignInWebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            SignInWebView.Source = new Uri("https://www.youtube.com/account");
        }
        catch (Exception exception)
        {
            StatusTextBlock.Text = exception.Message;
        }
    }

    private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Uses the wrapper's Source first, then the core's Source, then an empty string.
        var currentUrl = SignInWebView.Source?.AbsoluteUri ?? SignInWebView.CoreWebView2?.Source ?? string.Empty;
        IsSignedIn = YouTubeSessionService.IsSignedInUrl(currentUrl);
        DoneButton.IsEnabled = IsSignedIn;
        StatusTextBlock.Text = IsSignedIn
            ? "YouTube sign-in detected. Select Done to continue."
            : "Please sign in to YouTube in this window.";
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (SignInWebView.CoreWebView2 == null)
        {
            return;
        }

        SignInWebView.CoreWebView2.Navigate("https://www.youtube.com/account");
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to close with a true result until a sign-in has been detected.
        if (!IsSignedIn)
        {
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    protected override void OnClosed(EventArgs e)
    {
        if (SignInWebView.CoreWebView2 != null)
        {
            // On close the handler is detached and the page is replaced with about:blank.
            SignInWebView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
            SignInWebView.CoreWebView2.Navigate("about:blank");
        }

        base.OnClosed(e);
    }
}
