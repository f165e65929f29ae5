/*
 * Resets the app's online request state, either on demand or once a session has expired.
 * ClearIfExpired changes nothing and returns false when there is no trace of a session, no expiry,
 * or an expiry still in the future. Otherwise it clears and returns true. Clear restores the saved
 * playback background and keeps only the user's preferences in fresh settings. It then deletes the
 * generated QR images and the stored credentials.
 */
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional.Services;

public sealed class OnlineRequestSessionCleanupService
{
    private readonly OnlineRequestQrCodeService _qrCodeService = new();
    private readonly OnlineRequestCredentialStore _credentialStore = new();

    public bool ClearIfExpired(AppSettings settings, DateTimeOffset? nowUtc = null)
    {
        var requests = settings.OnlineRequests;
        if ((!requests.Enabled
            && string.IsNullOrWhiteSpace(requests.SessionId)
            && string.IsNullOrWhiteSpace(requests.ResponderUrl))
            || requests.ExpiresUtc is not { } expiresUtc
            || expiresUtc > (nowUtc ?? DateTimeOffset.UtcNow))
        {
            return false;
        }

        Clear(settings);
        return true;
    }

    public void Clear(AppSettings settings)
    {
        // This must run before the settings are replaced, since it reads the previous path from
        // the old object.
        settings.PlaybackBackgroundImagePath = settings.OnlineRequests.PreviousPlaybackBackgroundImagePath;
        settings.OnlineRequests = new OnlineRequestSettings
        {
            ServiceBaseUrl = settings.OnlineRequests.ServiceBaseUrl,
            DjName = settings.OnlineRequests.DjName,
            VenueName = settings.OnlineRequests.VenueName,
            SessionDurationHours = settings.OnlineRequests.SessionDurationHours,
            ShowRequestPopups = settings.OnlineRequests.ShowRequestPopups,
            QrCodeOverlayPosition = settings.OnlineRequests.QrCodeOverlayPosition,
            AddQrCodeToBackground = settings.OnlineRequests.AddQrCodeToBackground
        };
        _qrCodeService.DeleteGeneratedImages();
        _credentialStore.Delete();
    }
}
