/*
 * Tests how playlists, settings and singer names are saved and loaded. The playlist and settings
 * services write to fixed paths in the application data folder, which the whole test run shares.
 * For that reason Dispose deletes those files as well as the test's own temporary folder.
 */
using System.Text.Json;
using Xunit;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional.Tests;

public sealed class SettingsAndPlaylistTests : IDisposable
{
    private readonly string _folder = TestAppData.CreateFolder();

    public void Dispose()
    {
        foreach (var path in new[] { AppPaths.SettingsPath, AppPaths.LegacySettingsPath, AppPaths.PlaylistPath }.Where(File.Exists))
        {
            File.Delete(path);
        }

        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Builds an entry with a non-empty title and a key change of 2, the value checked after an
    /// import.
    /// </summary>
    private static PlaylistEntry Entry(string singer, string title) => new()
    {
        SingerName = singer,
        TrackTitle = title,
        FilePath = "/songs/" + title + ".zip",
        KeyChange = 2
    };

    [Fact]
    public void PlaylistSavesLoadsExportsAndImportsBothForms()
    {
        var service = new PlaylistService();
        Assert.Empty(service.Load());
        service.Save([Entry("ANN", "Waterloo"), Entry("BOB", "Halo")]);
        Assert.Equal(["Waterloo", "Halo"], service.Load().Select(entry => entry.TrackTitle));

        var exported = Path.Combine(_folder, "night.vkjplaylist");
        // The export is an object carrying FormatVersion 1, and Import also reads the file that
        // Save writes to the playlist path.
        service.Export(exported, service.Load());
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(exported)).RootElement.GetProperty("FormatVersion").GetInt32());
        Assert.Equal(2, Assert.Single(service.Import(exported), entry => entry.SingerName == "ANN").KeyChange);
        Assert.Equal(2, service.Import(AppPaths.PlaylistPath).Count);
    }

    /// <summary>
    /// Each case must be refused: an empty title, an unknown source type, a version other than 1,
    /// or a wrapper without a version.
    /// </summary>
    [Theory]
    [InlineData("""[{"SingerName":"ANN","TrackTitle":"","FilePath":"x"}]""")]
    [InlineData("""[{"SingerName":"ANN","TrackTitle":"Halo","FilePath":"x","SourceType":7}]""")]
    [InlineData("""{"FormatVersion":2,"Entries":[]}""")]
    [InlineData("""{"Entries":[]}""")]
    public void ImportRefusesABadEntryOrVersion(string json)
    {
        var path = TestAppData.CreateFile(_folder, "bad.json", json);
        Assert.Throws<InvalidDataException>(() => new PlaylistService().Import(path));
    }

    [Fact]
    public void SettingsFallBackToTheLegacyFileThenDefaultsAndMergeProfiles()
    {
        var service = new SettingsService();
        var database = Path.Combine(_folder, "karaoke.db");
        File.WriteAllText(AppPaths.LegacySettingsPath, JsonSerializer.Serialize(new
        {
            MasterVolumePercent = 40,
            Databases = new[]
            {
                new { DatabasePath = database, LibraryFolders = new[] { new { FolderPath = "/songs/a" } } },
                new { DatabasePath = database.ToUpperInvariant(), LibraryFolders = new[] { new { FolderPath = "/songs/b" } } }
            }
        }));

        // With no current settings file the legacy one is read. Its two profiles name the same
        // database apart from case, so they merge into one profile that holds both folders.
        var legacy = service.Load();
        Assert.Equal(40, legacy.MasterVolumePercent);
        var profile = Assert.Single(legacy.Databases);
        Assert.Equal(["/songs/a", "/songs/b"], profile.LibraryFolders.Select(folder => folder.FolderPath));
        Assert.Equal(database, legacy.LastUsedDatabasePath);

        legacy.MasterVolumePercent = 70;
        service.Save(legacy);
        Assert.Equal(70, service.Load().MasterVolumePercent);

        File.WriteAllText(AppPaths.SettingsPath, "{ not json");
        // A corrupt current file gives defaults rather than the legacy file, which still holds 40,
        // and the defaults include a non-null collection of request ids.
        var corrupt = service.Load();
        Assert.Equal(100, corrupt.MasterVolumePercent);
        Assert.NotNull(corrupt.OnlineRequests.ImportedRequestIds);
    }

    [Fact]
    public void SingerNamesAreStoredAndCleared()
    {
        var path = Path.Combine(_folder, "names", "singers.json");
        var store = new SingerNameStore(path);
        Assert.Empty(store.Load());

        store.Save(["Ann", "Bob"]);
        Assert.Equal(["Ann", "Bob"], store.Load());

        // Unreadable content loads as an empty list rather than throwing.
        File.WriteAllText(path, "not json");
        Assert.Empty(store.Load());

        store.Clear();
        Assert.False(File.Exists(path));
    }
}
