/*
 * Holds the saved application preferences and keeps the per-database library profiles consistent.
 * EnsureDatabases replaces null collections with empty ones, merges profiles whose paths resolve
 * to the same full path (ignoring case) and moves a flat LibraryFolders list into a profile when
 * no profile exists. It also checks LastUsedDatabasePath against the profiles.
 * GetSelectedDatabaseProfile and GetOrAddDatabaseProfile compare plain text ignoring case, so they
 * rely on stored paths already being full paths from NormalizePath.
 */
using System.IO;

namespace ZalsaTia.Professional.Models;

public sealed class AppSettings
{
    public int MasterVolumePercent { get; set; } = 100;

    public int BackgroundMusicVolumePercent { get; set; } = 100;

    public bool KaraokeAutoQueueEnabled { get; set; } = true;

    public int KaraokeAutoQueueSeconds { get; set; } = 5;

    public bool HideLicensedStartupSplash { get; set; }

    public DateTimeOffset? LastUpdateCheckUtc { get; set; }

    public string KaraokeScalingMode { get; set; } = "Smooth";

    public string? AudioOutputDeviceName { get; set; }

    public string? PlaybackBackgroundImagePath { get; set; }

    public string? YouTubeApiKey { get; set; }

    public List<string> BackgroundMusicFilePaths { get; set; } = new();

    public bool AutoRemoveCompletedPlaylistEntries { get; set; }

    public bool BackgroundPlaylistAutoplayEnabled { get; set; } = true;

    public bool StoreSingerNames { get; set; }

    public bool UseFairPlaylistRotation { get; set; }

    public bool ShowNextSingerOverlay { get; set; } = true;

    public string? LastUsedDatabasePath { get; set; }

    public List<DatabaseProfile> Databases { get; set; } = new();

    public List<string> LibraryFolders { get; set; } = new();

    public string? PlaybackDisplayDeviceName { get; set; }

    public Dictionary<string, int> PlaylistColumnDisplayIndexes { get; set; } = new();

    public List<string> HiddenPlaylistColumns { get; set; } = new();

    public OnlineRequestSettings OnlineRequests { get; set; } = new();

    public LicenseSettings License { get; set; } = new();

    public void EnsureDatabases(string defaultDatabasePath)
    {
        // Any collection or child object that is null is replaced with an empty one, so the steps
        // below and later callers can enumerate it without null checks.
        Databases ??= new List<DatabaseProfile>();
        LibraryFolders ??= new List<string>();
        BackgroundMusicFilePaths ??= new List<string>();
        PlaylistColumnDisplayIndexes ??= new Dictionary<string, int>();
        HiddenPlaylistColumns ??= new List<string>();
        OnlineRequests ??= new OnlineRequestSettings();
        OnlineRequests.ImportedRequestIds ??= new List<string>();
        License ??= new LicenseSettings();

        // Profiles with a blank path are dropped. Profiles whose full paths match ignoring case
        // collapse into the first of their group, which keeps its own settings but receives the
        // folders of every profile in the group.
        Databases = Databases
            .Where(profile => !string.IsNullOrWhiteSpace(profile.DatabasePath))
            .GroupBy(profile => NormalizePath(profile.DatabasePath!), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // The first profile is changed in place and reused rather than copied.
                DatabaseProfile profile = group.First();
                profile.DatabasePath = group.Key;
                // Folders are normalized before they are grouped, so "D:\Karaoke" and "d:\karaoke"
                // become one entry, and the first one keeps its naming convention.
                profile.LibraryFolders = group
                    .SelectMany(item => item.LibraryFolders ?? new List<LibraryFolderEntry>())
                    .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderPath))
                    .Select(NormalizeFolderEntry)
                    .GroupBy(folder => folder.FolderPath, StringComparer.OrdinalIgnoreCase)
                    .Select(folderGroup => folderGroup.First())
                    .ToList();
                return profile;
            })
            .ToList();

        // This migration runs only when no valid profile survived and there is older data to keep.
        // It falls back to defaultDatabasePath when no last-used path is saved, gives each folder
        // the ArtistTitle convention and leaves the flat LibraryFolders list itself unchanged.
        if (Databases.Count == 0 &&
            (LibraryFolders.Count > 0 || !string.IsNullOrWhiteSpace(LastUsedDatabasePath)))
        {
            Databases.Add(new DatabaseProfile
            {
                DatabasePath = NormalizePath(string.IsNullOrWhiteSpace(LastUsedDatabasePath)
                    ? defaultDatabasePath
                    : LastUsedDatabasePath),
                LibraryFolders = LibraryFolders
                    .Where(folder => !string.IsNullOrWhiteSpace(folder))
                    .Select(folder => new LibraryFolderEntry
                    {
                        FolderPath = NormalizePath(folder),
                        NamingConvention = LibraryNamingConvention.ArtistTitle
                    })
                    .GroupBy(folder => folder.FolderPath, StringComparer.OrdinalIgnoreCase)
                    .Select(folderGroup => folderGroup.First())
                    .ToList()
            });
        }

        if (Databases.Count > 0)
        {
            // A selection that no longer matches any profile falls back to the first profile. The
            // saved path is normalized first, as the profile paths are.
            string? lastUsedPath = string.IsNullOrWhiteSpace(LastUsedDatabasePath) ? null : NormalizePath(LastUsedDatabasePath);
            LastUsedDatabasePath = NormalizePath(
                Databases.Any(profile => string.Equals(
                    profile.DatabasePath,
                    lastUsedPath,
                    StringComparison.OrdinalIgnoreCase))
                    ? lastUsedPath!
                    : Databases[0].DatabasePath!);
            return;
        }

        // This is reached only when the migration did not run, which requires LastUsedDatabasePath
        // to be blank, so a whitespace value becomes null here.
        LastUsedDatabasePath = null;
    }

    public DatabaseProfile? GetSelectedDatabaseProfile()
    {
        // This also returns null when the saved path matches no profile.
        if (Databases.Count == 0 || string.IsNullOrWhiteSpace(LastUsedDatabasePath))
        {
            return null;
        }

        return Databases.FirstOrDefault(profile =>
            string.Equals(profile.DatabasePath, LastUsedDatabasePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A new profile gets only its path set here, and the current selection is not changed.
    /// </summary>
    public DatabaseProfile GetOrAddDatabaseProfile(string databasePath)
    {
        string normalizedPath = NormalizePath(databasePath);
        DatabaseProfile? existing = Databases.FirstOrDefault(profile =>
            string.Equals(profile.DatabasePath, normalizedPath, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            return existing;
        }

        DatabaseProfile created = new()
        {
            DatabasePath = normalizedPath
        };
        Databases.Add(created);
        return created;
    }

    /// <summary>
    /// There is no check that a profile exists for this path, so GetSelectedDatabaseProfile returns
    /// null until a matching profile is added.
    /// </summary>
    public void SetSelectedDatabase(string databasePath)
    {
        LastUsedDatabasePath = NormalizePath(databasePath);
    }

    /// <summary>
    /// Path.GetFullPath resolves relative paths against the current directory and collapses "." and
    /// ".." segments.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// This builds a new entry instead of changing the input, and passes the convention through
    /// LibraryNamingConvention.Normalize.
    /// </summary>
    private static LibraryFolderEntry NormalizeFolderEntry(LibraryFolderEntry folder)
    {
        return new LibraryFolderEntry
        {
            FolderPath = NormalizePath(folder.FolderPath),
            NamingConvention = LibraryNamingConvention.Normalize(folder.NamingConvention)
        };
    }
}
