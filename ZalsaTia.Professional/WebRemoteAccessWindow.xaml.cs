using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class WebRemoteAccessWindow : Window
{
    private readonly Func<int, Task<WebRemoteService.RemoteAccessDetails>> _enable;
    private readonly Func<Task> _disable;
    /// <summary>
    /// A one-second tick bounds how late an expired session is hidden to about one second.
    /// </summary>
    private readonly DispatcherTimer _expiryTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private DateTimeOffset? _accessExpiry;

    public WebRemoteAccessWindow(WebRemoteService.RemoteAccessDetails? details,
        Func<int, Task<WebRemoteService.RemoteAccessDetails>> enable,
        Func<Task> disable)
    {
        InitializeComponent();
        _enable = enable;
        _disable = disable;
        DurationComboBox.ItemsSource = new[] {2, 4, 6, 8, 12, 18};
        DurationComboBox.SelectedItem = 4;
        StatusTextBlock.Text = "Choose how long access should last, then enable the remote.";
        _expiryTimer.Tick += (_, _) =>
        {
            // This fires only once per session, because HideAccess sets the expiry back to null.
            if (_accessExpiry is { } expiry && expiry <= DateTimeOffset.UtcNow)
            {
                HideAccess("This Web Remote session has expired. Enable a new session to continue.");
            }
        };
        _expiryTimer.Start();
        // Stopping the timer on close keeps the Tick handler from running against a window that is
        // gone.
        Closed += (_, _) => _expiryTimer.Stop();

        if (details is not null)
        {
            ShowAccess(details);
        }
    }

    private async void EnableButton_Click(object sender, RoutedEventArgs e)
    {
        EnableButton.IsEnabled = false;
        StatusTextBlock.Text = "Enabling Web Remote…";

        try
        {
            // SelectedItem holds a boxed int from the duration list, with 4 selected at start. If
            // nothing is selected, the cast throws inside the try, and the message appears as the
            // status.
            ShowAccess(await _enable((int)DurationComboBox.SelectedItem));
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = ex.Message;
            // Re-enabled only on failure. On success, ShowAccess hides this button instead.
            EnableButton.IsEnabled = true;
        }
    }

    private async void DisableButton_Click(object sender, RoutedEventArgs e)
    {
        DisableButton.IsEnabled = false;
        try
        {
            await _disable();
            HideAccess("Web Remote is disabled.");
        }
        catch (Exception ex)
        {
            // Even when disabling fails, the access details are cleared and the error is shown in
            // their place.
            HideAccess(ex.Message);
        }
    }

    private void ShowAccess(WebRemoteService.RemoteAccessDetails details)
    {
        // Keeping the expiry lets the one-second timer switch the window back once access ends.
        _accessExpiry = details.ExpiresUtc;
        AddressTextBox.Text = details.RemoteUrl;
        PinTextBox.Text = details.Pin;
        // The "g" format gives the short local date and time.
        ExpiryTextBlock.Text = $"Access ends at {details.ExpiresUtc.ToLocalTime():g}.";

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
        // never changed after 
        image.Freeze();
        QrCodeImage.Source = image;

        AccessPanel.Visibility = Visibility.Visible;
        DurationPanel.Visibility = Visibility.Collapsed;
        EnableButton.Visibility = Visibility.Collapsed;
        DisableButton.Visibility = Visibility.Visible;
        DisableButton.IsEnabled = true;
        StatusTextBlock.Text = "Scan the code, then enter the PIN below to pair your device.";
    }

    private void HideAccess(string message)
    {
        _accessExpiry = null;
        AccessPanel.Visibility = Visibility.Collapsed;
        DurationPanel.Visibility = Visibility.Visible;
        QrCodeImage.Source = null;
        PinTextBox.Clear();
        AddressTextBox.Clear();
        EnableButton.Visibility = Visibility.Visible;
        EnableButton.IsEnabled = true;
        DisableButton.Visibility = Visibility.Collapsed;
        StatusTextBlock.Text = message;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
