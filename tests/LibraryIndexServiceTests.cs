/*
 * Tests the library index service on its own SQLite file, which the constructor sets for each
 * test, and on files created under a temporary folder. Each test scans through a helper that
 * passes one folder with its naming convention. It then checks search, flags, comments and
 * clean-up through the service's own methods.
 */
using Microsoft.Data.Sqlite;
using Xunit;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional.Tests;

public sealed class LibraryIndexServiceTests : IDisposable
{
    private readonly string _folder = TestAppData.CreateFolder();
    private readonly LibraryIndexService _service = new();

    public LibraryIndexServiceTests()
    {
        _service.SetDatabasePath(Path.Combine(_folder, "library.db"));
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    private string Songs => Path.Combine(_folder, "Songs");

    private string CreateFile(string relativePath) => TestAppData.CreateFile(_folder, relativePath);

    private int Scan(string folder, string convention = LibraryNamingConvention.ArtistTitle) =>
        _service.RefreshFolders([new LibraryFolderEntry { FolderPath = folder, NamingConvention = convention }]);

    [Fact]
    public void ScanReadsTheFolderConventionAndSearchFindsPrefixesWithoutAccents()
    {
        CreateFile("Songs/SC101 - Beyoncé - Halo.zip");
        var mp3 = CreateFile("Songs/Pair/SC102 - Queen - Innuendo.mp3");
        CreateFile("Songs/Pair/SC102 - Queen - Innuendo.cdg");
        CreateFile("Songs/notes.txt");

        // The mp3 and cdg with the same name count as one track and the text file is skipped, so
        // two tracks are written; the first part of each name is read as a song id.
        Assert.Equal(2, Scan(Songs, LibraryNamingConvention.SongIdArtistTitle));

        // An unaccented word and a partial second word still find the accented file, so each term
        // matches as a prefix once accents are removed.
        var halo = Assert.Single(_service.Search("beyonce hal"));
        Assert.Equal(("Beyoncé", "Halo", "ZIP"), (halo.Artist, halo.Title, halo.Extension));
        var pair = Assert.Single(_service.Search("innu"));
        Assert.Equal("MP3+G", pair.Extension);
        // A file in a subfolder still maps to the folder that was scanned.
        Assert.Equal(Songs, _service.GetLibraryRoot(mp3));
        // A query of only punctuation gives no results, unlike an empty query, which lists every
        // track.
        Assert.Empty(_service.Search("- !"));
    }

    [Fact]
    public void FavouriteAndBadFlagsSurviveARescanAndBadTracksAreListed()
    {
        var favourite = CreateFile("Songs/ABBA - Waterloo.zip");
        var bad = CreateFile("Songs/ABBA - Mamma Mia.zip");
        Scan(Songs);
        _service.SetFavorite(favourite, true);
        _service.SetBad(bad, true);

        Scan(Songs);

        Assert.True(_service.IsFavorite(favourite));
        Assert.True(_service.IsBad(bad));
        Assert.Equal(bad, Assert.Single(_service.GetBadTracks()).FilePath);
        // A track marked bad is left out of search results and is written to the bad-tracks list
        // file.
        Assert.Equal(favourite, Assert.Single(_service.Search("abba")).FilePath);
        Assert.Contains(bad, File.ReadAllLines(AppPaths.BadTracksListPath));

        _service.SetBad(bad, false);
        Assert.Equal(favourite, _service.Search("")[0].FilePath);
        Assert.Contains("No bad tracks.", File.ReadAllLines(AppPaths.BadTracksListPath));
    }

    [Fact]
    public void CommentsAreKeyedByTrackAndABlankCommentRemovesIt()
    {
        var track = CreateFile("Songs/ABBA - Waterloo.zip");
        Scan(Songs);

        _service.SetTrackComment(PlaylistSourceType.LocalFile, track, "  Starts   quiet ");
        _service.SetTrackComment(PlaylistSourceType.YouTube, "dQw4w9WgXcQ", "Video");

        // Looking the comment up with the path upper-cased gives the same text that search
        // returns, so local-file keys do not depend on case.
        Assert.Equal(_service.GetTrackComment(PlaylistSourceType.LocalFile, track.ToUpperInvariant()), Assert.Single(_service.Search("waterloo")).Comment);
        // A comment can be set on a file before it is scanned, and the next scan picks it up.
        _service.SetTrackComment(PlaylistSourceType.LocalFile, CreateFile("Songs/Beyoncé - Halo.zip"), "Duet");
        Scan(Songs);
        Assert.Equal("Duet", Assert.Single(_service.Search("halo")).Comment);
        Assert.Equal("Video", _service.GetTrackComment(PlaylistSourceType.YouTube, "dQw4w9WgXcQ"));
        Assert.Equal(string.Empty, _service.GetTrackComment(PlaylistSourceType.YouTube, "other"));

        // A whitespace-only comment removes the stored one, so the lookup falls back to an empty
        // string.
        _service.SetTrackComment(PlaylistSourceType.LocalFile, track, "   ");
        Assert.Equal(string.Empty, _service.GetTrackComment(PlaylistSourceType.LocalFile, track));
    }

    [Fact]
    public void DuplicatesAreCleanedUpAndFoldersRemovedAndTheDatabaseCleared()
    {
        CreateFile("Songs/ABBA - Waterloo.zip");
        CreateFile("Songs/ABBA - Waterloo.mp4");
        CreateFile("More/Queen - Innuendo.zip");
        Scan(Songs);
        Scan(Path.Combine(_folder, "More"));
        Assert.Equal(3, _service.GetTrackCount());

        // The zip and the mp4 share the same name parts, so they are duplicates; cleanup removes
        // one of them, and 3 tracks become 2.
        Assert.Equal(1, _service.CleanupDatabase());
        Assert.Equal(2, _service.GetTrackCount());

        _service.RemoveFolder(Path.Combine(_folder, "More"));
        Assert.Empty(_service.Search("innuendo"));
        Assert.Equal(1, _service.GetTrackCount());

        _service.ClearDatabase();
        Assert.Equal(0, _service.GetTrackCount());
    }
}
