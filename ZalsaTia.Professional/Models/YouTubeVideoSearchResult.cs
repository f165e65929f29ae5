/*
 * One YouTube search hit with its title, channel, thumbnail, publish time and length in seconds.
 */
namespace ZalsaTia.Professional.Models;

public sealed class YouTubeVideoSearchResult
{
    public required string VideoId { get; init; }
    public required string Title { get; init; }
    public required string ChannelTitle { get; init; }
    public string ThumbnailUrl { get; init; } = string.Empty;
    public DateTimeOffset? PublishedAt { get; init; }
    public double DurationSeconds { get; init; }

    /// <summary>
    /// Builds the watch page address by inserting VideoId as it stands, without escaping it.
    /// </summary>
    public string WatchUrl => $"https://www.youtube.com/watch?v={VideoId}";
}
