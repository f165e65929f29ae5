/*
 * Result of an update check: it could not be determined, the app is current, or a newer version
 * exists.
 */
namespace ZalsaTia.Professional.Services;

public enum UpdateCheckStatus
{
    Unavailable,
    UpToDate,
    UpdateAvailable
}
