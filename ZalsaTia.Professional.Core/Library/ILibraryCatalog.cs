/*
 * Declares an asynchronous, cancellable track library that is initialized, refreshed from folders
 * with optional progress reports, searched by text, and counted.
 */
namespace ZalsaTia.Professional.Core.Library;

public interface ILibraryCatalog
{
    Task EnsureInitializedAsync(
        CancellationToken cancellationToken = default);

    Task<int> RefreshFoldersAsync(
        IEnumerable<LibraryFolder> folders,
        IProgress<LibraryScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// With no limit given, a search returns at most 200 tracks.
    /// </summary>
    Task<IReadOnlyList<LibraryTrack>> SearchAsync(
        string searchText,
        int limit = 200,
        CancellationToken cancellationToken = default);

    Task<int> GetTrackCountAsync(
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Four conventions for how song id, artist and title are ordered.
/// </summary>
public enum LibraryNamingConvention
{
    ArtistTitle,
    TitleArtist,
    SongIdArtistTitle,
    SongIdTitleArtist
}
