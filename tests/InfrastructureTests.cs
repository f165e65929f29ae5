/*
 * Exercises the SQLite track catalog and the JSON playlist store against real files in a temporary
 * folder for each test. The catalog test scans a folder tree, searches it, then marks a favourite
 * with direct SQL on the same database before it checks the ordering for a blank query. The
 * playlist test checks that a missing file loads as an empty queue and that saved entries load
 * back equal.
 */
using Microsoft.Data.Sqlite;
using Xunit;
using ZalsaTia.Professional.Core.Library;
using ZalsaTia.Professional.Core.Media;
using ZalsaTia.Professional.Core.Playlist;
using ZalsaTia.Professional.Infrastructure.Library;
using ZalsaTia.Professional.Infrastructure.Playlist;

namespace ZalsaTia.Professional.Tests;

public sealed class InfrastructureTests : IDisposable
{
    private readonly string _folder = TestAppData.CreateFolder();

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder holding the database is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    private string CreateFile(string relativePath) => TestAppData.CreateFile(_folder, relativePath);

    [Fact]
    public async Task CatalogScansSearchesAndListsFavouritesFirst()
    {
        CreateFile("Songs/ABBA - Waterloo.zip");
        CreateFile("Songs/Sub/ABBA - Dancing Queen.mp3");
        var favourite = CreateFile("Songs/Café del Mar - Energy 52.mp4");
        CreateFile("Songs/notes.txt");
        var databasePath = Path.Combine(_folder, "db", "karaoke.db");
        var catalog = new SqliteLibraryCatalog(databasePath);
        var reports = new List<LibraryScanProgress>();

        // Only the three media files count: the text file is skipped, the subfolder is included,
        // and the folder that does not exist adds nothing without failing the scan.
        var written = await catalog.RefreshFoldersAsync(
            [new LibraryFolder(Path.Combine(_folder, "Songs"), LibraryNamingConvention.ArtistTitle), new LibraryFolder(Path.Combine(_folder, "Missing"), LibraryNamingConvention.ArtistTitle)],
            new Progress<LibraryScanProgress>(reports.Add));

        Assert.Equal(3, written);
        Assert.Equal(3, await catalog.GetTrackCountAsync());

        var found = Assert.Single(await catalog.SearchAsync("abba queen"));
        Assert.Equal(("ABBA", "Dancing Queen", "MP3"), (found.Artist, found.Title, found.Extension));
        Assert.Equal(Path.Combine(_folder, "Songs"), found.LibraryRoot);
        Assert.Single(await catalog.SearchAsync("cafe"));

        // The favourite flag is set directly in the table, and this connection is disposed before
        // the catalog reads again.
        using (var connection = new SqliteConnection($"Data Source={databasePath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE library_tracks SET is_favorite = 1 WHERE file_path = @path;";
            command.Parameters.AddWithValue("@path", favourite);
            command.ExecuteNonQuery();
        }

        // A blank query lists every track, with the favourite first.
        var all = await catalog.SearchAsync("   ");
        Assert.Equal(["Energy 52", "Dancing Queen", "Waterloo"], all.Select(track => track.Title));
        Assert.True(all[0].IsFavorite);
    }

    [Fact]
    public async Task PlaylistStoreRoundTripsAndAMissingFileIsAnEmptyQueue()
    {
        var store = new JsonPlaylistStore(Path.Combine(_folder, "nested", "playlist.json"));
        Assert.Empty(await store.LoadAsync());

        var entries = new[]
        {
            PlaylistEntry.Create("ann", PlayableMediaSource.FromFile(CreateFile("Songs/A - B.zip"), Path.Combine(_folder, "Songs")), keyChange: 2),
            PlaylistEntry.Create("bob", PlayableMediaSource.FromYouTube("dQw4w9WgXcQ", "Video")) with { HasBeenPlayed = true },
        };
        await store.SaveAsync(entries);

        Assert.Equal(entries, await store.LoadAsync());
    }
}
