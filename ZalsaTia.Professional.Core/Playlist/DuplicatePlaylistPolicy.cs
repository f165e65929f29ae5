/*
 * Reports whether a candidate repeats media still waiting in the playlist: same media kind and
 * same location ignoring case, with entries already marked played never counting as duplicates.
 */
using ZalsaTia.Professional.Core.Media;

namespace ZalsaTia.Professional.Core.Playlist;

public static class DuplicatePlaylistPolicy
{
    public static bool ContainsDuplicate(IEnumerable<PlaylistEntry> currentEntries, PlaylistEntry candidate)
    {
        ArgumentNullException.ThrowIfNull(currentEntries);
        ArgumentNullException.ThrowIfNull(candidate);

        return currentEntries.Any(entry =>
            entry.Media.Kind == candidate.Media.Kind &&
            string.Equals(entry.Media.Location, candidate.Media.Location, StringComparison.OrdinalIgnoreCase) &&
            !entry.HasBeenPlayed);
    }
}
