using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class StartupLibraryWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector
{

    public StartupLibraryWindow(bool isLibraryConfigured)
    {
        this.InitializeComponent();

        // True means a library exists but has no indexed tracks. False means no database is set up
        // yet.
        if (isLibraryConfigured)
        {
            this.TitleTextBlock.Text = "Library Is Empty";
            this.MessageTextBlock.Text = "The karaoke library is configured, but no tracks are currently indexed. Open the database setup now to rescan or add library folders?";
        }
        else
        {
            this.TitleTextBlock.Text = "Create Library?";
            this.MessageTextBlock.Text = "No karaoke database is configured yet. Open the database setup now to create or open a library database and add folders?";
        }
    }

    private void OpenDatabaseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog, and the caller receives
        // this value.
        this.DialogResult = true;
    }

    private void NotNowButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.DialogResult = false;
    }
}

public partial class UpdateAvailableWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector
{
    private readonly UpdateCheckResult _update;

    public UpdateAvailableWindow(UpdateCheckResult update)
    {
        // Validation runs before InitializeComponent, so a bad result builds no UI. It also
        // guarantees that the null-forgiving URI reads below cannot be null.
        if (update.Status != UpdateCheckStatus.UpdateAvailable
            || update.DownloadPageUri is null
            || update.ReleaseNotesUri is null
            || string.IsNullOrWhiteSpace(update.LatestVersion))
        {
            throw new ArgumentException("An available update is required.", nameof(update));
        }

        this.InitializeComponent();
        this._update = update;
        this.VersionMessageTextBlock.Text = $"ZalsaTia Professional {update.LatestVersion} is available. You are currently using version {update.CurrentVersion}.";
        this.ImportantUpdateTextBlock.Visibility = update.IsMandatory
            ? global::System.Windows.Visibility.Visible
            : global::System.Windows.Visibility.Collapsed;
    }

    private void RemindMeLaterButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
    {
        this.Close();
    }

    private void ViewChangesButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
    {
        this.OpenWebsite(this._update.ReleaseNotesUri!, "Unable to Open Release Notes");
    }

    private void DownloadUpdateButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
    {
        // The window closes only if the browser actually opened, so after an error the user can
        // retry or choose another button.
        if (this.OpenWebsite(this._update.DownloadPageUri!, "Unable to Open Download Page"))
        {
            this.Close();
        }
    }

    private bool OpenWebsite(
        global::System.Uri uri,
        string errorTitle)
    {
        try
        {
            global::System.Diagnostics.Process.Start(
                new global::System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
                {
                    // Needed to hand the URL to the default browser, since ProcessStartInfo
                    // defaults UseShellExecute to false on .NET.
                    UseShellExecute = true
                });
            return true;
        }
        catch (global::System.Exception e)
        {
            // Any launch failure is shown to the user instead of propagating out of the click
            // handler.
            global::System.Windows.MessageBox.Show(
                this,
                e.Message,
                errorTitle,
                global::System.Windows.MessageBoxButton.OK,
                global::System.Windows.MessageBoxImage.Error);
            return false;
        }
    }
}

public partial class WebRemoteAccessWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector
{
    private readonly global::System.Func<int, global::System.Threading.Tasks.Task<WebRemoteService.RemoteAccessDetails>> _enable;
    private readonly global::System.Func<global::System.Threading.Tasks.Task> _disable;
    /// <summary>
    /// A one-second tick bounds how late an expired session is hidden to about one second.
    /// </summary>
    private readonly global::System.Windows.Threading.DispatcherTimer _expiryTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private DateTimeOffset? _accessExpiry;

    public WebRemoteAccessWindow(WebRemoteService.RemoteAccessDetails? details,
        global::System.Func<int, global::System.Threading.Tasks.Task<WebRemoteService.RemoteAccessDetails>> enable,
        global::System.Func<global::System.Threading.Tasks.Task> disable)
    {
        this.InitializeComponent();
        this._enable = enable;
        this._disable = disable;
        this.DurationComboBox.ItemsSource = new[] {2, 4, 6, 8, 12, 18};
        this.DurationComboBox.SelectedItem = 4;
        this.StatusTextBlock.Text = "Choose how long access should last, then enable the remote.";
        this._expiryTimer.Tick += (_, _) =>
        {
            // This fires only once per session, because HideAccess sets the expiry back to null.
            if (this._accessExpiry is { } expiry && expiry <= DateTimeOffset.UtcNow)
            {
                this.HideAccess("This Web Remote session has expired. Enable a new session to continue.");
            }
        };
        this._expiryTimer.Start();
        // Stopping the timer on close keeps the Tick handler from running against a window that is
        // gone.
        this.Closed += (_, _) => this._expiryTimer.Stop();

        if (details is not null)
        {
            this.ShowAccess(details);
        }
    }

    private async void EnableButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
    {
        this.EnableButton.IsEnabled = false;
        this.StatusTextBlock.Text = "Enabling Web Remote…";

        try
        {
            // SelectedItem holds a boxed int from the duration list, with 4 selected at start. If
            // nothing is selected, the cast throws inside the try, and the message appears as the
            // status.
            this.ShowAccess(await this._enable((int)this.DurationComboBox.SelectedItem));
        }
        catch (Exception ex)
        {
            this.StatusTextBlock.Text = ex.Message;
            // Re-enabled only on failure. On success, ShowAccess hides this button instead.
            this.EnableButton.IsEnabled = true;
        }
    }

    private async void DisableButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
    {
        this.DisableButton.IsEnabled = false;
        try
        {
            await this._disable();
            this.HideAccess("Web Remote is disabled.");
        }
        catch (Exception ex)
        {
            // Even when disabling fails, the access details are cleared and the error is shown in
            // their place.
            this.HideAccess(ex.Message);
        }
    }

    private void ShowAccess(WebRemoteService.RemoteAccessDetails details)
    {
        // Keeping the expiry lets the one-second timer switch the window back once access ends.
        this._accessExpiry = details.ExpiresUtc;
        this.AddressTextBox.Text = details.RemoteUrl;
        this.PinTextBox.Text = details.Pin;
        // The "g" format gives the short local date and time.
        this.ExpiryTextBlock.Text = $"Access ends at {details.ExpiresUtc.ToLocalTime():g}.";

        using QRCoder.QRCodeGenerator generator = new();
        using QRCoder.QRCodeData data = generator.CreateQrCode(details.RemoteUrl, QRCoder.QRCodeGenerator.ECCLevel.Q);
        // Q error correction lets the code be read with about a quarter of it damaged. Each module
        // is drawn 12 pixels wide, so a 25-module code becomes a 300-pixel image before the quiet
        // zone.
        byte[] png = new QRCoder.PngByteQRCode(data).GetGraphic(12);
        using MemoryStream stream = new(png);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad makes EndInit read the whole PNG into the bitmap, so the image stays valid after
        // the using block disposes the stream when the method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread; it is fully built and
        // never changed after this.
        image.Freeze();
        this.QrCodeImage.Source = image;

        this.AccessPanel.Visibility = global::System.Windows.Visibility.Visible;
        this.DurationPanel.Visibility = global::System.Windows.Visibility.Collapsed;
        this.EnableButton.Visibility = global::System.Windows.Visibility.Collapsed;
        this.DisableButton.Visibility = global::System.Windows.Visibility.Visible;
        this.DisableButton.IsEnabled = true;
        this.StatusTextBlock.Text = "Scan the code, then enter the PIN below to pair your device.";
    }

    private void HideAccess(string message)
    {
        this._accessExpiry = null;
        this.AccessPanel.Visibility = global::System.Windows.Visibility.Collapsed;
        this.DurationPanel.Visibility = global::System.Windows.Visibility.Visible;
        this.QrCodeImage.Source = null;
        this.PinTextBox.Clear();
        this.AddressTextBox.Clear();
        this.EnableButton.Visibility = global::System.Windows.Visibility.Visible;
        this.EnableButton.IsEnabled = true;
        this.DisableButton.Visibility = global::System.Windows.Visibility.Collapsed;
        this.StatusTextBlock.Text = message;
    }

    private void CloseButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
    {
        this.Close();
    }
}

public partial class YouTubeApiKeyWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector
{
    public YouTubeApiKeyWindow(string? apiKey = null)
    {
        this.InitializeComponent();
        this.ApiKeyTextBox.Text = apiKey ?? string.Empty;
        // Focus is set once the window has loaded, because before that the text box cannot take
        // keyboard focus.
        this.Loaded += (_, _) => this.ApiKeyTextBox.Focus();
    }

    /// <summary>
    /// Surrounding whitespace is dropped, so a pasted key with stray spaces or line breaks is
    /// stored clean.
    /// </summary>
    public string ApiKey => this.ApiKeyTextBox.Text.Trim();

    private void SaveButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
    {
        // A blank or whitespace-only key is ignored, and the dialog stays open with no message.
        if (string.IsNullOrWhiteSpace(this.ApiKey))
        {
            return;
        }

        this.DialogResult = true;
    }

    private void CancelButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
    {
        this.DialogResult = false;
    }
}
