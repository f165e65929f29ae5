/*
 * Pure operations on a playlist: each method copies the input into a new list, applies one change
 * and returns that copy, so callers must keep the returned list. Add and MarkPlayed keep unplayed
 * entries ahead of played ones, while an unknown id leaves the order as it was.
 */
namespace ZalsaTia.Professional.Core.Playlist;

public static class PlaylistManager
{
    public static IReadOnlyList<PlaylistEntry> Add(
        IEnumerable<PlaylistEntry> currentEntries,
        PlaylistEntry entry)
    {
        ArgumentNullException.ThrowIfNull(currentEntries);
        ArgumentNullException.ThrowIfNull(entry);

        var entries = currentEntries.ToList();
        // For [A, B(played), C(played)] the new entry goes to index 1, giving [A, new, B, C]; with
        // no played entry it is appended.
        var insertIndex = entries.FindIndex(item => item.HasBeenPlayed);
        if (insertIndex < 0)
        {
            entries.Add(entry);
        }
        else
        {
            entries.Insert(insertIndex, entry);
        }

        return ToNewList(entries);
    }

    public static IReadOnlyList<PlaylistEntry> MoveUp(IEnumerable<PlaylistEntry> currentEntries, Guid entryId) =>
        Move(currentEntries, entryId, -1);

    public static IReadOnlyList<PlaylistEntry> MoveDown(IEnumerable<PlaylistEntry> currentEntries, Guid entryId) =>
        Move(currentEntries, entryId, 1);

    public static IReadOnlyList<PlaylistEntry> Remove(IEnumerable<PlaylistEntry> currentEntries, Guid entryId)
    {
        ArgumentNullException.ThrowIfNull(currentEntries);
        return ToNewList(currentEntries.Where(entry => entry.Id != entryId));
    }

    public static IReadOnlyList<PlaylistEntry> RemoveCompleted(IEnumerable<PlaylistEntry> currentEntries)
    {
        ArgumentNullException.ThrowIfNull(currentEntries);
        return ToNewList(currentEntries.Where(entry => !entry.HasBeenPlayed));
    }

    public static IReadOnlyList<PlaylistEntry> MarkPlayed(IEnumerable<PlaylistEntry> currentEntries, Guid entryId)
    {
        ArgumentNullException.ThrowIfNull(currentEntries);

        var entries = currentEntries.ToList();
        var currentIndex = entries.FindIndex(entry => entry.Id == entryId);
        if (currentIndex < 0)
        {
            return ToNewList(entries);
        }

        // The entry goes to the very end even when other entries are already played, so the most
        // recently played entry is always last.
        var entry = entries[currentIndex] with { HasBeenPlayed = true };
        entries.RemoveAt(currentIndex);
        entries.Add(entry);
        return ToNewList(entries);
    }

    private static IReadOnlyList<PlaylistEntry> Move(IEnumerable<PlaylistEntry> currentEntries, Guid entryId, int offset)
    {
        ArgumentNullException.ThrowIfNull(currentEntries);

        var entries = currentEntries.ToList();
        var currentIndex = entries.FindIndex(entry => entry.Id == entryId);
        if (currentIndex < 0)
        {
            return ToNewList(entries);
        }

        // Clamping to the list bounds makes MoveUp on the first entry and MoveDown on the last
        // return the order unchanged; otherwise the entry swaps with its immediate neighbour
        // whatever that neighbour's played status.
        var targetIndex = Math.Clamp(currentIndex + offset, 0, entries.Count - 1);
        if (targetIndex == currentIndex)
        {
            return ToNewList(entries);
        }

        (entries[currentIndex], entries[targetIndex]) = (entries[targetIndex], entries[currentIndex]);
        return ToNewList(entries);
    }

    private static IReadOnlyList<PlaylistEntry> ToNewList(IEnumerable<PlaylistEntry> entries) =>
        entries.ToList();
}
