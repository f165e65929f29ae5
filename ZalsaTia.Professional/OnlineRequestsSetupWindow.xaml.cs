using System.IO;
using System.Windows;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

/// <summary>
/// Sets up online requests and starts or stops a session. Starting creates the session, keeps
/// its host token protected, makes the QR code and, when asked, a poster that becomes the
/// playback background. Stopping closes the session and puts the earlier background back. The
/// window saves the settings itself.
/// </summary>
public partial class OnlineRequestsSetupWindow : Window
{
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly OnlineRequestService _onlineRequestService = new();

    public OnlineRequestsSetupWindow(AppSettings settings, SettingsService settingsService)
    {
        InitializeComponent();
        _settings = settings;
        _settingsService = settingsService;
        var requests = settings.OnlineRequests;
        ServiceBaseUrlTextBox.Text = requests.ServiceBaseUrl;
        DjNameTextBox.Text = requests.DjName;
        VenueNameTextBox.Text = requests.VenueName;
        SessionDurationComboBox.ItemsSource = Enumerable.Range(1, 12).ToList();
        SessionDurationComboBox.SelectedItem = Math.Clamp(requests.SessionDurationHours, 1, 12);
        QrCodeOverlayPositionComboBox.ItemsSource = QrCodeOverlayPositionService.Positions;
        QrCodeOverlayPositionComboBox.SelectedItem = QrCodeOverlayPositionService.Normalize(requests.QrCodeOverlayPosition);
        AddQrCodeToBackgroundCheckBox.IsChecked = requests.AddQrCodeToBackground;
        ShowRequestPopupsCheckBox.IsChecked = requests.ShowRequestPopups;
        UpdateSessionState();
    }

    /// <summary>Raised as soon as a session start or stop changed the playback background.</summary>
    public event EventHandler? PlaybackBackgroundChanged;

    /// <summary>Whether the playback background changed while the window was open.</summary>
    public bool BackgroundChanged { get; private set; }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyEdits();
        StartButton.IsEnabled = false;
        StatusTextBlock.Text = "Starting the session...";
        try
        {
            var requests = _settings.OnlineRequests;
            var session = await _onlineRequestService.CreateSessionAsync(requests);
            requests.Enabled = true;
            requests.SessionId = session.SessionId;
            requests.SessionCode = session.SessionCode;
            requests.HostToken = session.HostToken;
            requests.ResponderUrl = session.ResponderUrl;
            requests.ExpiresUtc = session.ExpiresUtc;
            requests.LastSyncUtc = null;
            requests.ImportedRequestIds = [];
            new OnlineRequestCredentialStore().Save(session.HostToken);

            // The background in use is kept whether or not a poster replaces it, because stopping
            // the session puts it back.
            requests.PreviousPlaybackBackgroundImagePath = _settings.PlaybackBackgroundImagePath;
            var qrCode = new OnlineRequestQrCodeService().Generate(
                session.ResponderUrl,
                _settings.PlaybackBackgroundImagePath,
                requests.QrCodeOverlayPosition,
                createPoster: requests.AddQrCodeToBackground);
            if (qrCode.PosterPath is not null)
            {
                _settings.PlaybackBackgroundImagePath = qrCode.PosterPath;
                ReportBackgroundChanged();
            }

            _settingsService.Save(_settings);
            StatusTextBlock.Text = "The session is running. Singers scan the code or open the address.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Net.Http.HttpRequestException or TaskCanceledException or IOException)
        {
            StatusTextBlock.Text = exception.Message;
        }
        finally
        {
            UpdateSessionState();
        }
    }

    /// <summary>
    /// The local session is cleared even when the service cannot be told, so the program never
    /// keeps a session it tried to end.
    /// </summary>
    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        StopButton.IsEnabled = false;
        try
        {
            await _onlineRequestService.CloseSessionAsync(_settings.OnlineRequests);
            StatusTextBlock.Text = "The session has ended.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            StatusTextBlock.Text = exception.Message;
        }
        finally
        {
            new OnlineRequestSessionCleanupService().Clear(_settings);
            _settingsService.Save(_settings);
            ReportBackgroundChanged();
            UpdateSessionState();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyEdits();
        _settingsService.Save(_settings);
        Close();
    }

    /// <summary>
    /// The session's own fields are fixed while it runs; only the pop-up choice applies at once.
    /// </summary>
    private void ApplyEdits()
    {
        var requests = _settings.OnlineRequests;
        requests.ShowRequestPopups = ShowRequestPopupsCheckBox.IsChecked == true;
        if (requests.HasActiveSession)
        {
            return;
        }

        requests.ServiceBaseUrl = ServiceBaseUrlTextBox.Text.Trim();
        requests.DjName = DjNameTextBox.Text.Trim();
        requests.VenueName = VenueNameTextBox.Text.Trim();
        requests.SessionDurationHours = SessionDurationComboBox.SelectedItem as int? ?? requests.SessionDurationHours;
        requests.QrCodeOverlayPosition = QrCodeOverlayPositionService.Normalize(QrCodeOverlayPositionComboBox.SelectedItem as string);
        requests.AddQrCodeToBackground = AddQrCodeToBackgroundCheckBox.IsChecked == true;
    }

    private void ReportBackgroundChanged()
    {
        BackgroundChanged = true;
        PlaybackBackgroundChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateSessionState()
    {
        var requests = _settings.OnlineRequests;
        var active = requests.HasActiveSession;
        SettingsGrid.IsEnabled = !active;
        AddQrCodeToBackgroundCheckBox.IsEnabled = !active;
        StartButton.IsEnabled = !active;
        StopButton.IsEnabled = active;
        SessionPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (!active)
        {
            QrCodeImage.Source = null;
            return;
        }

        SessionTextBlock.Text = $"Session {requests.SessionCode}, open until {requests.ExpiresUtc?.ToLocalTime():g}";
        ResponderUrlTextBox.Text = requests.ResponderUrl;
        QrCodeImage.Source = File.Exists(AppPaths.OnlineRequestQrPath) ? OnlineRequestQrCodeService.LoadBitmap(AppPaths.OnlineRequestQrPath) : null;
    }
}
