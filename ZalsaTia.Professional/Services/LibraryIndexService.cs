/*
 * Keeps a SQLite index of media files found under library folders, with a full-text table for
 * search, per-track favorite and bad flags, and free-text comments keyed by source. A scan walks a
 * folder recursively for supported extensions, parses artist and title from each file name using
 * the folder's naming convention, and upserts the track row and its FTS row. Rows recorded under
 * that root but no longer on disk are deleted, and all of a folder's changes commit in one
 * transaction. Every other public method that opens the database first runs EnsureInitialized, so
 * the schema is created on first use. Connections are opened and disposed per call, and
 * DatabasePath is the only state they share. Changing a bad flag also rewrites a text file that
 * lists every bad track.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional.Services;

/// <summary>
/// Each public operation opens its own connection, so one instance holds no open database handle
/// between calls.
/// </summary>
public sealed class LibraryIndexService
{
    /// <summary>
    /// Compared case-insensitively against Path.GetExtension, so "SONG.MP3" qualifies; .zip files
    /// are indexed and counted like the media types.
    /// </summary>
    private static readonly string[] SupportedExtensions = new[] { ".zip", ".mp3", ".mp4", ".avi" };
    /// <summary>
    /// Matches runs of Unicode letters and decimal digits, so spaces and punctuation separate
    /// search terms: "AC/DC live!" yields "AC", "DC" and "live".
    /// </summary>
    private static readonly Regex SearchTokenRegex = new(@"[\p{L}\p{Nd}]+", RegexOptions.Compiled);

    public LibraryIndexService()
    {
        // Until SetDatabasePath is called, every connection uses the default location from
        // AppPaths.
        DatabasePath = AppPaths.DefaultDatabasePath;
    }

    public string DatabasePath { get; private set; }

    /// <summary>
    /// A relative path is resolved against the current directory when this is called; the target
    /// folder is created later by CreateConnection.
    /// </summary>
    public void SetDatabasePath(string path)
    {
        DatabasePath = Path.GetFullPath(path);
    }

    /// <summary>
    /// Safe to call repeatedly because every statement uses IF NOT EXISTS and the column checks add
    /// columns only when missing.
    /// </summary>
    public void EnsureInitialized()
    {
        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // file_path is the primary key and the join key everywhere. In the FTS table it is
        // UNINDEXED, so it links rows but is never matched by a search. "remove_diacritics 2" lets
        // an unaccented term match accented text. Comments live in a separate table keyed by
        // source type and key, so removing or rescanning tracks does not delete them.
        command.CommandText = @"
CREATE TABLE IF NOT EXISTS library_tracks (
    file_path TEXT NOT NULL PRIMARY KEY,
    file_name TEXT NOT NULL,
    artist TEXT NOT NULL,
    title TEXT NOT NULL,
    extension TEXT NOT NULL,
    is_favorite INTEGER NOT NULL DEFAULT 0,
    is_bad INTEGER NOT NULL DEFAULT 0,
    file_size INTEGER NOT NULL,
    last_modified_utc TEXT NOT NULL,
    library_root TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_library_tracks_file_name ON library_tracks (file_name);
CREATE INDEX IF NOT EXISTS ix_library_tracks_library_root ON library_tracks (library_root);

CREATE VIRTUAL TABLE IF NOT EXISTS library_tracks_fts USING fts5(
    file_path UNINDEXED,
    file_name,
    artist,
    title,
    tokenize = 'unicode61 remove_diacritics 2'
);

CREATE TABLE IF NOT EXISTS track_comments (
    source_type INTEGER NOT NULL,
    source_key TEXT NOT NULL,
    comment TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    PRIMARY KEY (source_type, source_key)
);";
        command.ExecuteNonQuery();
        EnsureFavoriteColumn(connection);
        EnsureBadColumn(connection);
    }

    /// <summary>
    /// Uses the ArtistTitle naming convention for every file in the folder.
    /// </summary>
    public int ScanFolder(string rootPath)
    {
        return ScanFolder(new LibraryFolderEntry
        {
            FolderPath = rootPath,
            NamingConvention = LibraryNamingConvention.ArtistTitle
        });
    }

    /// <summary>
    /// Returns how many supported files were found on disk, not how many rows changed. A missing
    /// folder makes Directory.EnumerateFiles throw before any database work begins.
    /// </summary>
    public int ScanFolder(LibraryFolderEntry folderEntry)
    {
        EnsureInitialized();

        var fullRootPath = Path.GetFullPath(folderEntry.FolderPath);
        var namingConvention = LibraryNamingConvention.Normalize(folderEntry.NamingConvention);
        // The file list is collected before the connection opens, so the scan works from one
        // snapshot of the folder.
        var files = Directory.EnumerateFiles(fullRootPath, "*.*", SearchOption.AllDirectories)
            .Where(path => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .ToList();

        using var connection = CreateConnection();
        connection.Open();
        // All upserts and stale deletions for this root commit together; if anything throws before
        // Commit, disposing the transaction rolls everything back.
        using var transaction = connection.BeginTransaction();

        // Only rows stored with this exact root string are loaded, so tracks indexed under other
        // roots are never touched by this scan.
        var existingPaths = LoadExistingPaths(connection, transaction, fullRootPath);
        var currentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var filePath in files)
        {
            // Keys are full paths so they match the GetFullPath normalization used by SetFavorite,
            // SetBad and the other lookups.
            var normalizedPath = Path.GetFullPath(filePath);
            currentPaths.Add(normalizedPath);

            var fileInfo = new FileInfo(normalizedPath);
            var fileName = Path.GetFileNameWithoutExtension(normalizedPath);
            var (artist, title) = ParseArtistAndTitle(fileName, namingConvention);
            var mediaType = GetLibraryMediaType(normalizedPath);

            // The false flags here are never written: UpsertTrack reads the stored favorite and
            // bad values and writes those instead.
            var track = new LibraryTrack
            {
                IsFavorite = false,
                IsBad = false,
                FilePath = normalizedPath,
                FileName = fileName,
                Artist = artist,
                Title = title,
                Extension = mediaType,
                LibraryRoot = fullRootPath
            };

            UpsertTrack(connection, transaction, track, fileInfo.Length, fileInfo.LastWriteTimeUtc);
        }

        // Paths stored for this root but not seen on disk are removed, compared
        // case-insensitively. Example: the index holds a.mp3 and b.mp3 under the root, disk has
        // only a.mp3, so b.mp3's track and FTS rows are deleted.
        foreach (var staleFilePath in existingPaths.Except(currentPaths, StringComparer.OrdinalIgnoreCase))
        {
            DeleteTrack(connection, transaction, staleFilePath);
        }

        transaction.Commit();
        return files.Count;
    }

    public int RefreshFolders(IEnumerable<string> rootPaths)
    {
        return RefreshFolders(rootPaths.Select(rootPath => new LibraryFolderEntry
        {
            FolderPath = rootPath,
            NamingConvention = LibraryNamingConvention.ArtistTitle
        }));
    }

    /// <summary>
    /// Blank entries are dropped and duplicates collapse by full path, ignoring case, with the
    /// first entry's naming convention kept; "C:\Music" and "C:\Tools\..\Music" scan once. Missing
    /// folders are skipped, and each folder commits separately through ScanFolder, so a failure in
    /// a later folder keeps earlier folders' changes.
    /// </summary>
    public int RefreshFolders(IEnumerable<LibraryFolderEntry> folderEntries)
    {
        var folders = folderEntries
            .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderPath))
            .GroupBy(folder => Path.GetFullPath(folder.FolderPath), StringComparer.OrdinalIgnoreCase)
            .Select(folderGroup => folderGroup.First());

        var totalScanned = 0;
        foreach (var folder in folders)
        {
            // Missing folders are skipped without error instead of reaching ScanFolder, whose
            // enumeration would throw.
            if (!Directory.Exists(folder.FolderPath))
            {
                continue;
            }

            totalScanned += ScanFolder(folder);
        }

        return totalScanned;
    }

    /// <summary>
    /// Uses the ArtistTitle naming convention; the convention does not affect the count.
    /// </summary>
    public int CountTracksForFolders(IEnumerable<string> rootPaths)
    {
        return CountTracksForFolders(rootPaths.Select(rootPath => new LibraryFolderEntry
        {
            FolderPath = rootPath,
            NamingConvention = LibraryNamingConvention.ArtistTitle
        }));
    }

    /// <summary>
    /// Counts supported files on disk without opening the database, using the same blank-path,
    /// duplicate and missing-folder rules as RefreshFolders.
    /// </summary>
    public int CountTracksForFolders(IEnumerable<LibraryFolderEntry> folderEntries)
    {
        var folders = folderEntries
            .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderPath))
            .GroupBy(folder => Path.GetFullPath(folder.FolderPath), StringComparer.OrdinalIgnoreCase)
            .Select(folderGroup => folderGroup.First());

        var total = 0;
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder.FolderPath))
            {
                continue;
            }

            total += Directory
                .EnumerateFiles(folder.FolderPath, "*.*", SearchOption.AllDirectories)
                .Count(path => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase));
        }

        return total;
    }

    public int RefreshFolders(IEnumerable<string> rootPaths, IProgress<LibraryScanProgress>? progress)
    {
        return RefreshFolders(rootPaths.Select(rootPath => new LibraryFolderEntry
        {
            FolderPath = rootPath,
            NamingConvention = LibraryNamingConvention.ArtistTitle
        }), progress);
    }

    /// <summary>
    /// Normalizes and de-duplicates the folders up front, counts all their files for the progress
    /// total, then scans each folder in its own transaction and reports after every file. Returns
    /// the number of files processed across all folders.
    /// </summary>
    public int RefreshFolders(IEnumerable<LibraryFolderEntry> folderEntries, IProgress<LibraryScanProgress>? progress)
    {
        EnsureInitialized();

        // Directory.Exists returns false for null or empty paths, so blank entries drop out here
        // before GetFullPath is called.
        var folders = folderEntries
            .Where(folder => Directory.Exists(folder.FolderPath))
            .Select(folder => new LibraryFolderEntry
            {
                FolderPath = Path.GetFullPath(folder.FolderPath),
                NamingConvention = LibraryNamingConvention.Normalize(folder.NamingConvention)
            })
            .GroupBy(folder => folder.FolderPath, StringComparer.OrdinalIgnoreCase)
            .Select(folderGroup => folderGroup.First())
            .ToList();

        // This is a separate enumeration pass, so TotalFiles reflects the disk at counting time.
        var totalFiles = CountTracksForFolders(folders);
        var processedFiles = 0;

        foreach (var folder in folders)
        {
            var normalizedRoot = folder.FolderPath;
            var files = Directory.EnumerateFiles(normalizedRoot, "*.*", SearchOption.AllDirectories)
                .Where(path => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .ToList();

            // Declared inside the loop body, so each folder's connection and transaction are
            // disposed before the next folder starts.
            using var connection = CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();

            var existingPaths = LoadExistingPaths(connection, transaction, normalizedRoot);
            var currentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var filePath in files)
            {
                var normalizedPath = Path.GetFullPath(filePath);
                currentPaths.Add(normalizedPath);

                var fileInfo = new FileInfo(normalizedPath);
                var fileName = Path.GetFileNameWithoutExtension(normalizedPath);
                var (artist, title) = ParseArtistAndTitle(fileName, folder.NamingConvention);
                var mediaType = GetLibraryMediaType(normalizedPath);

                var track = new LibraryTrack
                {
                    IsFavorite = false,
                    IsBad = false,
                    FilePath = normalizedPath,
                    FileName = fileName,
                    Artist = artist,
                    Title = title,
                    Extension = mediaType,
                    LibraryRoot = normalizedRoot
                };

                UpsertTrack(connection, transaction, track, fileInfo.Length, fileInfo.LastWriteTimeUtc);
                processedFiles++;

                // ProcessedFiles keeps counting across folders: folders of 3 and 2 files report 1
                // through 5 against a TotalFiles of 5. Stale-row deletions are not reported.
                progress?.Report(new LibraryScanProgress
                {
                    CurrentFolder = normalizedRoot,
                    CurrentFile = fileName,
                    ProcessedFiles = processedFiles,
                    TotalFiles = totalFiles
                });
            }

            foreach (var staleFilePath in existingPaths.Except(currentPaths, StringComparer.OrdinalIgnoreCase))
            {
                DeleteTrack(connection, transaction, staleFilePath);
            }

            transaction.Commit();
        }

        return processedFiles;
    }

    /// <summary>
    /// Blank text lists every non-bad track; otherwise the text becomes an FTS prefix query. Either
    /// way bad tracks are excluded, favorites come first, then artist, title and file name, and at
    /// most limit rows are returned.
    /// </summary>
    public IReadOnlyList<LibraryTrack> Search(string searchText, int limit = 500)
    {
        EnsureInitialized();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // SQLite treats a negative LIMIT as no upper bound.
        command.Parameters.AddWithValue("@limit", limit);

        if (string.IsNullOrWhiteSpace(searchText))
        {
            // The LEFT JOIN keeps tracks with no comment. The key UPPER(t.file_path) runs through
            // the invariant upper function registered in CreateConnection, matching how
            // NormalizeTrackCommentKey stores LocalFile keys.
            command.CommandText = @"
SELECT t.file_path, t.file_name, t.artist, t.title, t.extension, t.library_root, t.is_favorite, t.is_bad,
       COALESCE(c.comment, '')
FROM library_tracks AS t
LEFT JOIN track_comments AS c
  ON c.source_type = @localFileSourceType AND c.source_key = UPPER(t.file_path)
WHERE t.is_bad = 0
ORDER BY t.is_favorite DESC, t.artist, t.title, t.file_name
LIMIT @limit;";
        }
        else
        {
            // Text with no letters or digits, such as "!!!", gives an empty query, and the method
            // returns an empty list without running SQL.
            var query = BuildFtsQuery(searchText);
            if (query.Length == 0)
            {
                return Array.Empty<LibraryTrack>();
            }

            // The INNER JOIN limits results to tracks that have an FTS row matching every term.
            command.CommandText = @"
SELECT t.file_path, t.file_name, t.artist, t.title, t.extension, t.library_root, t.is_favorite, t.is_bad,
       COALESCE(c.comment, '')
FROM library_tracks AS t
INNER JOIN library_tracks_fts AS fts ON fts.file_path = t.file_path
LEFT JOIN track_comments AS c
  ON c.source_type = @localFileSourceType AND c.source_key = UPPER(t.file_path)
WHERE library_tracks_fts MATCH @query
  AND t.is_bad = 0
ORDER BY t.is_favorite DESC, t.artist, t.title, t.file_name
LIMIT @limit;";
            command.Parameters.AddWithValue("@query", query);
        }

        // Added after the branch because both SQL texts refer to this parameter.
        command.Parameters.AddWithValue("@localFileSourceType", (int)PlaylistSourceType.LocalFile);

        var tracks = new List<LibraryTrack>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // COALESCE in both queries makes column 8 an empty string rather than NULL for tracks
            // without a comment.
            tracks.Add(new LibraryTrack
            {
                FilePath = reader.GetString(0),
                FileName = reader.GetString(1),
                Artist = reader.GetString(2),
                Title = reader.GetString(3),
                Extension = reader.GetString(4),
                LibraryRoot = reader.GetString(5),
                IsFavorite = reader.GetInt64(6) != 0,
                IsBad = reader.GetInt64(7) != 0,
                Comment = reader.GetString(8)
            });
        }

        return tracks;
    }

    /// <summary>
    /// Updates only a path that is already indexed; an unknown path changes nothing and raises no
    /// error. The match is an exact string comparison against the stored full path.
    /// </summary>
    public void SetFavorite(string filePath, bool isFavorite)
    {
        EnsureInitialized();

        var normalizedPath = Path.GetFullPath(filePath);
        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE library_tracks
SET is_favorite = @isFavorite
WHERE file_path = @filePath;";
        command.Parameters.AddWithValue("@isFavorite", isFavorite ? 1 : 0);
        command.Parameters.AddWithValue("@filePath", normalizedPath);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns false when the path is not indexed as well as when the flag is clear.
    /// </summary>
    public bool IsFavorite(string filePath)
    {
        EnsureInitialized();

        var normalizedPath = Path.GetFullPath(filePath);
        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT is_favorite FROM library_tracks WHERE file_path = @filePath;";
        command.Parameters.AddWithValue("@filePath", normalizedPath);

        var result = command.ExecuteScalar();
        // ExecuteScalar gives null when no row matches, which counts as not favorite.
        return result is not null && result is not DBNull && Convert.ToInt64(result) != 0;
    }

    /// <summary>
    /// The reference is normalized the same way SetTrackComment stores it; a blank reference
    /// returns an empty string without querying.
    /// </summary>
    public string GetTrackComment(PlaylistSourceType sourceType, string sourceReference)
    {
        EnsureInitialized();

        var normalizedReference = NormalizeTrackCommentKey(sourceType, sourceReference);
        if (normalizedReference.Length == 0)
        {
            return string.Empty;
        }

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT comment
FROM track_comments
WHERE source_type = @sourceType AND source_key = @sourceKey;";
        command.Parameters.AddWithValue("@sourceType", (int)sourceType);
        command.Parameters.AddWithValue("@sourceKey", normalizedReference);

        // A missing row gives null, which becomes an empty string.
        return command.ExecuteScalar() as string ?? string.Empty;
    }

    /// <summary>
    /// A comment that is empty after normalization deletes any stored comment; otherwise it inserts
    /// or overwrites the row for this source type and key, stamping the current UTC time in
    /// round-trip format.
    /// </summary>
    public void SetTrackComment(PlaylistSourceType sourceType, string sourceReference, string comment)
    {
        EnsureInitialized();

        var normalizedReference = NormalizeTrackCommentKey(sourceType, sourceReference);
        if (normalizedReference.Length == 0)
        {
            return;
        }

        var normalizedComment = NormalizeTrackComment(comment);

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // Clearing a comment removes its row instead of storing an empty string, so Search's
        // COALESCE still yields an empty string.
        if (normalizedComment.Length == 0)
        {
            command.CommandText = @"
DELETE FROM track_comments
WHERE source_type = @sourceType AND source_key = @sourceKey;";
        }
        else
        {
            command.CommandText = @"
INSERT INTO track_comments (source_type, source_key, comment, updated_utc)
VALUES (@sourceType, @sourceKey, @comment, @updatedUtc)
ON CONFLICT(source_type, source_key) DO UPDATE SET
    comment = excluded.comment,
    updated_utc = excluded.updated_utc;";
            command.Parameters.AddWithValue("@comment", normalizedComment);
            command.Parameters.AddWithValue("@updatedUtc", DateTimeOffset.UtcNow.ToString("O"));
        }

        // Shared by both statements, so they are added after the branch.
        command.Parameters.AddWithValue("@sourceType", (int)sourceType);
        command.Parameters.AddWithValue("@sourceKey", normalizedReference);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// After the update, the bad-tracks list file is rewritten from the database, even when no
    /// indexed row matched the path.
    /// </summary>
    public void SetBad(string filePath, bool isBad)
    {
        EnsureInitialized();

        var normalizedPath = Path.GetFullPath(filePath);
        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE library_tracks
SET is_bad = @isBad
WHERE file_path = @filePath;";
        command.Parameters.AddWithValue("@isBad", isBad ? 1 : 0);
        command.Parameters.AddWithValue("@filePath", normalizedPath);
        command.ExecuteNonQuery();

        // Reuses the open connection so the file reflects the update just made.
        WriteBadTracksReferenceList(connection);
    }

    /// <summary>
    /// Returns false when the path is not indexed as well as when the flag is clear.
    /// </summary>
    public bool IsBad(string filePath)
    {
        EnsureInitialized();

        var normalizedPath = Path.GetFullPath(filePath);
        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT is_bad FROM library_tracks WHERE file_path = @filePath;";
        command.Parameters.AddWithValue("@filePath", normalizedPath);

        var result = command.ExecuteScalar();
        return result is not null && result is not DBNull && Convert.ToInt64(result) != 0;
    }

    /// <summary>
    /// Unlike Search, this does not join track_comments, so Comment stays at its default on the
    /// returned tracks.
    /// </summary>
    public IReadOnlyList<LibraryTrack> GetBadTracks()
    {
        EnsureInitialized();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT file_path, file_name, artist, title, extension, library_root, is_favorite, is_bad
FROM library_tracks
WHERE is_bad = 1
ORDER BY artist, title, file_name;";

        var tracks = new List<LibraryTrack>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            tracks.Add(new LibraryTrack
            {
                FilePath = reader.GetString(0),
                FileName = reader.GetString(1),
                Artist = reader.GetString(2),
                Title = reader.GetString(3),
                Extension = reader.GetString(4),
                LibraryRoot = reader.GetString(5),
                IsFavorite = reader.GetInt64(6) != 0,
                IsBad = reader.GetInt64(7) != 0
            });
        }

        return tracks;
    }

    /// <summary>
    /// Returns null when the path is not indexed or its stored root is blank.
    /// </summary>
    public string? GetLibraryRoot(string filePath)
    {
        EnsureInitialized();

        var normalizedPath = Path.GetFullPath(filePath);
        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT library_root FROM library_tracks WHERE file_path = @filePath;";
        command.Parameters.AddWithValue("@filePath", normalizedPath);

        return command.ExecuteScalar() as string is { } libraryRoot && !string.IsNullOrWhiteSpace(libraryRoot)
            ? libraryRoot
            : null;
    }

    /// <summary>
    /// Counts every indexed row, bad tracks included.
    /// </summary>
    public int GetTrackCount()
    {
        EnsureInitialized();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM library_tracks;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Empties the track and FTS tables; track_comments is left alone, so comments show up again
    /// when the same paths are reindexed.
    /// </summary>
    public void ClearDatabase()
    {
        EnsureInitialized();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = @"
DELETE FROM library_tracks;
DELETE FROM library_tracks_fts;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Treats rows with the same file_name (the base name without extension, compared exactly) as
    /// duplicates and keeps the one with the lowest file_path. Example: "Artist - Song" at
    /// C:\a\Artist - Song.mp3 and D:\b\Artist - Song.zip keeps the C: row and deletes the D: row.
    /// Returns the number of rows removed.
    /// </summary>
    public int CleanupDatabase()
    {
        EnsureInitialized();

        using var connection = CreateConnection();
        connection.Open();

        var duplicatePaths = new List<string>();
        using (var duplicateCommand = connection.CreateCommand())
        {
            duplicateCommand.CommandText = @"
SELECT file_name, file_path
FROM library_tracks
ORDER BY file_name, file_path;";

            // Sorting by file_name puts equal names next to each other, so one pass with a
            // current-name marker finds every group.
            using var duplicateReader = duplicateCommand.ExecuteReader();
            string? currentFileName = null;
            var keepFirst = true;

            while (duplicateReader.Read())
            {
                var fileName = duplicateReader.GetString(0);
                var filePath = duplicateReader.GetString(1);

                // A new name starts a new group, and the first row of each group is kept.
                if (!string.Equals(currentFileName, fileName, StringComparison.Ordinal))
                {
                    currentFileName = fileName;
                    keepFirst = true;
                }

                if (keepFirst)
                {
                    keepFirst = false;
                    continue;
                }

                duplicatePaths.Add(filePath);
            }
        }

        // The reader's block has ended before any deletes start, so rows are never removed from a
        // table that is still being read.
        if (duplicatePaths.Count > 0)
        {
            using var transaction = connection.BeginTransaction();
            foreach (var duplicatePath in duplicatePaths)
            {
                DeleteTrack(connection, transaction, duplicatePath);
            }

            transaction.Commit();
        }

        // VACUUM runs after the commit because SQLite cannot vacuum inside a transaction; it runs
        // even when nothing was deleted.
        using var vacuumCommand = connection.CreateCommand();
        vacuumCommand.CommandText = "VACUUM;";
        vacuumCommand.ExecuteNonQuery();

        return duplicatePaths.Count;
    }

    /// <summary>
    /// Deletes the track and FTS rows whose stored root equals the normalized root exactly, in one
    /// transaction; the folder on disk is not read.
    /// </summary>
    public void RemoveFolder(string rootPath)
    {
        EnsureInitialized();

        var normalizedRoot = Path.GetFullPath(rootPath);
        using var connection = CreateConnection();
        connection.Open();

        using var transaction = connection.BeginTransaction();
        using var selectCommand = connection.CreateCommand();
        selectCommand.Transaction = transaction;
        selectCommand.CommandText = "SELECT file_path FROM library_tracks WHERE library_root = @libraryRoot;";
        selectCommand.Parameters.AddWithValue("@libraryRoot", normalizedRoot);

        var filesToDelete = new List<string>();
        using (var reader = selectCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                filesToDelete.Add(reader.GetString(0));
            }
        }

        foreach (var filePath in filesToDelete)
        {
            DeleteTrack(connection, transaction, filePath);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Same removal as the overload above, but rows are ordered by file name so progress moves
    /// alphabetically; returns how many tracks were removed.
    /// </summary>
    public int RemoveFolder(string rootPath, IProgress<LibraryScanProgress>? progress)
    {
        EnsureInitialized();

        var normalizedRoot = Path.GetFullPath(rootPath);
        using var connection = CreateConnection();
        connection.Open();

        using var transaction = connection.BeginTransaction();
        using var selectCommand = connection.CreateCommand();
        selectCommand.Transaction = transaction;
        selectCommand.CommandText = "SELECT file_path FROM library_tracks WHERE library_root = @libraryRoot ORDER BY file_name, file_path;";
        selectCommand.Parameters.AddWithValue("@libraryRoot", normalizedRoot);

        var filesToDelete = new List<string>();
        using (var reader = selectCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                filesToDelete.Add(reader.GetString(0));
            }
        }

        var totalFiles = filesToDelete.Count;
        for (var index = 0; index < filesToDelete.Count; index++)
        {
            var filePath = filesToDelete[index];
            DeleteTrack(connection, transaction, filePath);
            progress?.Report(new LibraryScanProgress
            {
                CurrentFolder = normalizedRoot,
                CurrentFile = Path.GetFileName(filePath),
                ProcessedFiles = index + 1,
                TotalFiles = totalFiles
            });
        }

        transaction.Commit();
        return totalFiles;
    }

    /// <summary>
    /// Creates the database's parent folder on every call and returns the connection unopened;
    /// callers open and dispose it.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        var directory = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var connection = new SqliteConnection($"Data Source={DatabasePath}");
        // SQLite's own UPPER changes only ASCII letters, while comment keys are upper-cased with
        // .NET's invariant rules, so UPPER is replaced to make the search join use the same rules.
        connection.CreateFunction("upper", (string? value) => value?.ToUpperInvariant(), isDeterministic: true);
        return connection;
    }

    /// <summary>
    /// An .mp3 for which KaraokeFilePairResolver.TryResolve succeeds is labelled "MP3+G"; any other
    /// file gets its upper-cased extension without the dot, so "clip.avi" becomes "AVI".
    /// </summary>
    private static string GetLibraryMediaType(string filePath)
    {
        if (string.Equals(Path.GetExtension(filePath), ".mp3", StringComparison.OrdinalIgnoreCase) &&
            KaraokeFilePairResolver.TryResolve(filePath, out _))
        {
            return "MP3+G";
        }

        return Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant();
    }

    /// <summary>
    /// The set ignores case so the later Except matches the case-insensitive set of current paths.
    /// </summary>
    private static HashSet<string> LoadExistingPaths(SqliteConnection connection, SqliteTransaction transaction, string rootPath)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT file_path FROM library_tracks WHERE library_root = @libraryRoot;";
        command.Parameters.AddWithValue("@libraryRoot", rootPath);

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            paths.Add(reader.GetString(0));
        }

        return paths;
    }

    /// <summary>
    /// Reads the stored favorite and bad flags before writing, so a rescan keeps them and a new
    /// path starts with both cleared. The track row is inserted or updated on its primary key, and
    /// the FTS row is then replaced, all inside the caller's transaction.
    /// </summary>
    private static void UpsertTrack(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LibraryTrack track,
        long fileSize,
        DateTime lastModifiedUtc)
    {
        var isFavorite = GetExistingFavoriteValue(connection, transaction, track.FilePath);
        var isBad = GetExistingBadValue(connection, transaction, track.FilePath);

        using var trackCommand = connection.CreateCommand();
        trackCommand.Transaction = transaction;
        trackCommand.CommandText = @"
INSERT INTO library_tracks (file_path, file_name, artist, title, extension, is_favorite, is_bad, file_size, last_modified_utc, library_root)
VALUES (@filePath, @fileName, @artist, @title, @extension, @isFavorite, @isBad, @fileSize, @lastModifiedUtc, @libraryRoot)
ON CONFLICT(file_path) DO UPDATE SET
    file_name = excluded.file_name,
    artist = excluded.artist,
    title = excluded.title,
    extension = excluded.extension,
    is_favorite = excluded.is_favorite,
    is_bad = excluded.is_bad,
    file_size = excluded.file_size,
    last_modified_utc = excluded.last_modified_utc,
    library_root = excluded.library_root;";
        trackCommand.Parameters.AddWithValue("@filePath", track.FilePath);
        trackCommand.Parameters.AddWithValue("@fileName", track.FileName);
        trackCommand.Parameters.AddWithValue("@artist", track.Artist);
        trackCommand.Parameters.AddWithValue("@title", track.Title);
        trackCommand.Parameters.AddWithValue("@extension", track.Extension);
        trackCommand.Parameters.AddWithValue("@isFavorite", isFavorite ? 1 : 0);
        trackCommand.Parameters.AddWithValue("@isBad", isBad ? 1 : 0);
        trackCommand.Parameters.AddWithValue("@fileSize", fileSize);
        trackCommand.Parameters.AddWithValue("@lastModifiedUtc", lastModifiedUtc.ToString("O"));
        trackCommand.Parameters.AddWithValue("@libraryRoot", track.LibraryRoot);
        trackCommand.ExecuteNonQuery();

        // The FTS table has no unique key on file_path, so the old row is deleted first; without
        // this each rescan would add another FTS row and Search's join would return the track more
        // than once.
        using var deleteFtsCommand = connection.CreateCommand();
        deleteFtsCommand.Transaction = transaction;
        deleteFtsCommand.CommandText = "DELETE FROM library_tracks_fts WHERE file_path = @filePath;";
        deleteFtsCommand.Parameters.AddWithValue("@filePath", track.FilePath);
        deleteFtsCommand.ExecuteNonQuery();

        using var insertFtsCommand = connection.CreateCommand();
        insertFtsCommand.Transaction = transaction;
        insertFtsCommand.CommandText = @"
INSERT INTO library_tracks_fts (file_path, file_name, artist, title)
VALUES (@filePath, @fileName, @artist, @title);";
        insertFtsCommand.Parameters.AddWithValue("@filePath", track.FilePath);
        insertFtsCommand.Parameters.AddWithValue("@fileName", track.FileName);
        insertFtsCommand.Parameters.AddWithValue("@artist", track.Artist);
        insertFtsCommand.Parameters.AddWithValue("@title", track.Title);
        insertFtsCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes both the track row and its FTS row inside the caller's transaction; comments for the
    /// path stay.
    /// </summary>
    private static void DeleteTrack(SqliteConnection connection, SqliteTransaction transaction, string filePath)
    {
        using var deleteTrackCommand = connection.CreateCommand();
        deleteTrackCommand.Transaction = transaction;
        deleteTrackCommand.CommandText = "DELETE FROM library_tracks WHERE file_path = @filePath;";
        deleteTrackCommand.Parameters.AddWithValue("@filePath", filePath);
        deleteTrackCommand.ExecuteNonQuery();

        using var deleteFtsCommand = connection.CreateCommand();
        deleteFtsCommand.Transaction = transaction;
        deleteFtsCommand.CommandText = "DELETE FROM library_tracks_fts WHERE file_path = @filePath;";
        deleteFtsCommand.Parameters.AddWithValue("@filePath", filePath);
        deleteFtsCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Splits the base name on " - " and assigns parts by convention, joining leftovers back with "
    /// - ". Examples: TitleArtist "Song - A - B" gives artist "A - B", title "Song";
    /// SongIdArtistTitle "0012 - Artist - Song" gives ("Artist", "Song"). Names with too few parts
    /// use the artist-then-title split below, and a name with no separator gives an empty artist
    /// and the whole name as title.
    /// </summary>
    private static (string Artist, string Title) ParseArtistAndTitle(string fileName, string namingConvention)
    {
        // The separator needs spaces on both sides, so "Artist-Song" stays one part; parts are
        // trimmed and empty ones dropped.
        var parts = fileName.Split(" - ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Conventions not listed here, including ArtistTitle, fall through to the general split
        // after the switch.
        switch (LibraryNamingConvention.Normalize(namingConvention))
        {
            case LibraryNamingConvention.TitleArtist:
                if (parts.Length >= 2)
                {
                    return (string.Join(" - ", parts.Skip(1)), parts[0]);
                }
                break;

            case LibraryNamingConvention.SongIdArtistTitle:
                if (parts.Length >= 3)
                {
                    return (parts[1], string.Join(" - ", parts.Skip(2)));
                }
                break;

            case LibraryNamingConvention.SongIdTitleArtist:
                if (parts.Length >= 3)
                {
                    return (string.Join(" - ", parts.Skip(2)), parts[1]);
                }
                break;
        }

        // Reached by ArtistTitle and by any convention with too few parts: "0012 - Song" under
        // SongIdArtistTitle gives artist "0012".
        if (parts.Length >= 2)
        {
            return (parts[0], string.Join(" - ", parts.Skip(1)));
        }

        return (string.Empty, fileName);
    }

    /// <summary>
    /// Lower-cases the tokens, drops repeats, and quotes each with a trailing * so it matches as a
    /// prefix, joining them with AND. Example: "Love love me!" becomes "love"* AND "me"*, which
    /// needs both prefixes to match.
    /// </summary>
    private static string BuildFtsQuery(string searchText)
    {
        var terms = SearchTokenRegex.Matches(searchText)
            .Select(match => match.Value.ToLowerInvariant())
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (terms.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        for (var index = 0; index < terms.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(" AND ");
            }

            builder.Append('"');
            builder.Append(terms[index].Replace("\"", "\"\"", StringComparison.Ordinal));
            builder.Append("\"*");
        }

        return builder.ToString();
    }

    /// <summary>
    /// LocalFile references become upper-cased full paths so they match UPPER(t.file_path) in
    /// Search; any other source type keeps its trimmed text with case intact.
    /// </summary>
    private static string NormalizeTrackCommentKey(PlaylistSourceType sourceType, string sourceReference)
    {
        if (string.IsNullOrWhiteSpace(sourceReference))
        {
            return string.Empty;
        }

        var trimmed = sourceReference.Trim();
        return sourceType switch
        {
            PlaylistSourceType.LocalFile => Path.GetFullPath(trimmed).ToUpperInvariant(),
            _ => trimmed
        };
    }

    /// <summary>
    /// Splitting on an empty separator array splits on any whitespace, so runs of spaces, tabs and
    /// newlines collapse to single spaces; "  a\n\n b " becomes "a b". The result is capped at 500
    /// characters.
    /// </summary>
    private static string NormalizeTrackComment(string comment)
    {
        if (string.IsNullOrWhiteSpace(comment))
        {
            return string.Empty;
        }

        var normalized = string.Join(' ', comment.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length <= 500
            ? normalized
            : normalized[..500];
    }

    /// <summary>
    /// Runs inside the scan transaction, so a row written earlier in the same transaction is
    /// visible.
    /// </summary>
    private static bool GetExistingFavoriteValue(SqliteConnection connection, SqliteTransaction transaction, string filePath)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT is_favorite FROM library_tracks WHERE file_path = @filePath;";
        command.Parameters.AddWithValue("@filePath", filePath);

        var result = command.ExecuteScalar();
        return result is not null && result is not DBNull && Convert.ToInt64(result) != 0;
    }

    /// <summary>
    /// Same lookup as GetExistingFavoriteValue, for the bad flag.
    /// </summary>
    private static bool GetExistingBadValue(SqliteConnection connection, SqliteTransaction transaction, string filePath)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT is_bad FROM library_tracks WHERE file_path = @filePath;";
        command.Parameters.AddWithValue("@filePath", filePath);

        var result = command.ExecuteScalar();
        return result is not null && result is not DBNull && Convert.ToInt64(result) != 0;
    }

    private static void EnsureFavoriteColumn(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(library_tracks);";
        using var reader = command.ExecuteReader();
        var hasFavoriteColumn = false;
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), "is_favorite", StringComparison.OrdinalIgnoreCase))
            {
                hasFavoriteColumn = true;
                break;
            }
        }

        if (hasFavoriteColumn)
        {
            return;
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = "ALTER TABLE library_tracks ADD COLUMN is_favorite INTEGER NOT NULL DEFAULT 0;";
        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Same check as EnsureFavoriteColumn, for is_bad.
    /// </summary>
    private static void EnsureBadColumn(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(library_tracks);";
        using var reader = command.ExecuteReader();
        var hasBadColumn = false;
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), "is_bad", StringComparison.OrdinalIgnoreCase))
            {
                hasBadColumn = true;
                break;
            }
        }

        if (hasBadColumn)
        {
            return;
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = "ALTER TABLE library_tracks ADD COLUMN is_bad INTEGER NOT NULL DEFAULT 0;";
        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Rebuilds the bad-tracks file from scratch: a header with the local time, a blank line, then
    /// every bad path sorted, or a single placeholder line when there are none.
    /// </summary>
    private static void WriteBadTracksReferenceList(SqliteConnection connection)
    {
        Directory.CreateDirectory(AppPaths.AppDataFolderPath);

        using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT file_path
FROM library_tracks
WHERE is_bad = 1
ORDER BY file_path;";

        var filePaths = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            filePaths.Add(reader.GetString(0));
        }

        // Opened with append set to false, so each call overwrites the previous list.
        using var writer = new StreamWriter(AppPaths.BadTracksListPath, false, Encoding.UTF8);
        writer.WriteLine($"Bad tracks export generated {DateTime.Now:O}");
        writer.WriteLine();

        // The placeholder line is written instead of leaving the file empty after the header.
        if (filePaths.Count == 0)
        {
            writer.WriteLine("No bad tracks.");
            return;
        }

        foreach (var filePath in filePaths)
        {
            writer.WriteLine(filePath);
        }
    }
}
