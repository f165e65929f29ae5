/*
 * One singer request received online, with its requested key and tempo changes and its submission
 * time. Status starts as "new".
 */
namespace ZalsaTia.Professional.Models;

public sealed class OnlineSingerRequest
{
    public required string RequestId { get; init; }
    public required string RequesterName { get; init; }
    public required string Artist { get; init; }
    public required string SongTitle { get; init; }
    public string Status { get; init; } = "new";
    public int KeyChange { get; init; }
    public int TempoChangePercent { get; init; }
    public DateTimeOffset SubmittedUtc { get; init; }

    /// <summary>
    /// With no artist only the song title is shown; otherwise the text is "Artist - Title".
    /// </summary>
    public string TrackDisplay => string.IsNullOrWhiteSpace(Artist)
        ? SongTitle
        : $"{Artist} - {SongTitle}";
}
