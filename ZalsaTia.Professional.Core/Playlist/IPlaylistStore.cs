/*
 * Loads and saves playlist entries as a whole collection, asynchronously and cancellably.
 */
namespace ZalsaTia.Professional.Core.Playlist;

public interface IPlaylistStore
{
    Task<IReadOnlyList<PlaylistEntry>> LoadAsync(
        CancellationToken cancellationToken = default);

    Task SaveAsync(
        IEnumerable<PlaylistEntry> entries,
        CancellationToken cancellationToken = default);
}
