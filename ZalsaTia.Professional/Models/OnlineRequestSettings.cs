/*
 * Configuration and session state for taking singer requests online. It holds the service address,
 * the DJ and venue names, session identifiers and expiry, QR-code overlay options, and the IDs of
 * requests already imported.
 */
using System.Text.Json.Serialization;

namespace ZalsaTia.Professional.Models;

public sealed class OnlineRequestSettings
{
    public bool Enabled { get; set; }
    public bool ShowRequestPopups { get; set; }
    public string ServiceBaseUrl { get; set; } = "https://karaoke-requests.example";
    public string DjName { get; set; } = string.Empty;
    public string VenueName { get; set; } = string.Empty;
    public int SessionDurationHours { get; set; } = 6;
    public string SessionId { get; set; } = string.Empty;
    public string SessionCode { get; set; } = string.Empty;

    /// <summary>
    /// System.Text.Json skips HostToken when serializing, so after a save and reload it is empty
    /// and HasActiveSession becomes false.
    /// </summary>
    [JsonIgnore]
    public string HostToken { get; set; } = string.Empty;
    public string ResponderUrl { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresUtc { get; set; }
    public DateTimeOffset? LastSyncUtc { get; set; }
    public string? PreviousPlaybackBackgroundImagePath { get; set; }
    public string QrCodeOverlayPosition { get; set; } = "Top Center";
    public bool AddQrCodeToBackground { get; set; } = true;
    public List<string> ImportedRequestIds { get; set; } = [];

    /// <summary>
    /// All four conditions must hold; an enabled session that lacks its ID, token or responder URL
    /// counts as inactive.
    /// </summary>
    public bool HasActiveSession => Enabled &&
        !string.IsNullOrWhiteSpace(SessionId) &&
        !string.IsNullOrWhiteSpace(HostToken) &&
        !string.IsNullOrWhiteSpace(ResponderUrl);
}
