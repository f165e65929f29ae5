/*
 * Immutable playlist entry whose Create factory assigns a fresh id, trims and upper-cases the
 * singer name, clamps both adjustments and always starts the entry unplayed; the positional
 * constructor skips these steps.
 */
using ZalsaTia.Professional.Core.Media;

namespace ZalsaTia.Professional.Core.Playlist;

public sealed record PlaylistEntry(
    Guid Id,
    string SingerName,
    PlayableMediaSource Media,
    int KeyChange,
    int TempoChangePercent,
    bool IsFavorite,
    bool HasBeenPlayed,
    DateTimeOffset CreatedAt)
{
    public static PlaylistEntry Create(
        string singerName,
        PlayableMediaSource media,
        int keyChange = 0,
        int tempoChangePercent = 0,
        bool isFavorite = false,
        DateTimeOffset? createdAt = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(singerName);
        ArgumentNullException.ThrowIfNull(media);

        return new PlaylistEntry(
            Guid.NewGuid(),
            singerName.Trim().ToUpperInvariant(),
            media,
            Math.Clamp(keyChange, -5, 5),
            Math.Clamp(tempoChangePercent, -50, 100),
            isFavorite,
            false,
            createdAt ?? DateTimeOffset.UtcNow);
    }
}
