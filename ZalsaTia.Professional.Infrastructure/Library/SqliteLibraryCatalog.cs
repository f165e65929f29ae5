/*
 * Keeps a SQLite index of media files and answers token searches over it. Every public method
 * first runs EnsureInitializedAsync, which creates the table and indexes if absent, then opens its
 * own short-lived connection through CreateConnection. RefreshFoldersAsync walks the given
 * folders, parses artist and title from each file name, and upserts one row per file inside a
 * single transaction, keeping any favorite and bad flags already stored. SearchAsync combines one
 * LIKE condition per token with AND against the stored search text and hides rows marked bad.
 */
using Microsoft.Data.Sqlite;
using ZalsaTia.Professional.Core.Library;
using ZalsaTia.Professional.Core.Search;

namespace ZalsaTia.Professional.Infrastructure.Library;

public sealed class SqliteLibraryCatalog : ILibraryCatalog
{
    /// <summary>
    /// Compared case-insensitively by IsSupportedExtension, so "Song.MP3" is accepted; each entry
    /// needs its leading dot because Path.GetExtension returns it.
    /// </summary>
    private static readonly string[] SupportedExtensions = [".zip", ".mp3", ".mp4", ".avi"];
    private readonly string _databasePath;

    public SqliteLibraryCatalog(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Resolving to a full path here fixes the database location, so a later change of the
        // working directory does not move it.
        _databasePath = Path.GetFullPath(databasePath);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; the IF NOT EXISTS clauses let every public
    /// method call it again without changing an existing schema.
    /// </summary>
    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // file_path is the primary key, so there is at most one row per full path, which the
        // upsert's ON CONFLICT relies on.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS library_tracks (
                file_path TEXT NOT NULL PRIMARY KEY,
                file_name TEXT NOT NULL,
                artist TEXT NOT NULL,
                title TEXT NOT NULL,
                extension TEXT NOT NULL,
                library_root TEXT NOT NULL,
                is_favorite INTEGER NOT NULL DEFAULT 0,
                is_bad INTEGER NOT NULL DEFAULT 0,
                search_text TEXT NOT NULL,
                file_size INTEGER NOT NULL,
                last_modified_utc TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_library_tracks_search_text ON library_tracks(search_text);
            CREATE INDEX IF NOT EXISTS ix_library_tracks_library_root ON library_tracks(library_root);
            """;
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public async Task<int> RefreshFoldersAsync(
        IEnumerable<LibraryFolder> folders,
        IProgress<LibraryScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        // Missing folders are dropped and the rest made absolute and de-duplicated ignoring case,
        // so listing C:\Songs twice scans it once. A file under two listed folders, one nested in
        // the other, is visited twice and the later folder's root is the one stored. Materializing
        // the list before the transaction opens gives candidates.Count as the progress total.
        var candidates = folders
            .Where(folder => Directory.Exists(folder.FolderPath))
            .Select(folder => folder with { FolderPath = Path.GetFullPath(folder.FolderPath) })
            .DistinctBy(folder => folder.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ToList()
            .SelectMany(folder => Directory.EnumerateFiles(folder.FolderPath, "*.*", SearchOption.AllDirectories)
                .Where(IsSupportedExtension)
                .Select(filePath => (Folder: folder, FilePath: Path.GetFullPath(filePath))))
            .ToList();

        using var connection = CreateConnection();
        connection.Open();

        // One transaction covers the whole scan; a cancellation throws before Commit, and
        // disposing the uncommitted transaction rolls back every row written so far.
        using var transaction = connection.BeginTransaction();
        var processed = 0;

        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var folder = candidate.Folder;
            var filePath = candidate.FilePath;

            var fileInfo = new FileInfo(filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var metadata = TrackMetadataParser.Parse(fileName, folder.NamingConvention);
            // Stored without the dot and upper-cased: "song.mp3" gives "MP3".
            var extension = Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant();
            // File name, artist and title are normalized together so a search token can match any
            // of them.
            var searchText = SearchTextNormalizer.Normalize($"{fileName} {metadata.Artist} {metadata.Title}");

            Upsert(connection, transaction, filePath, fileName, metadata, extension, folder.FolderPath, searchText, fileInfo);
            processed++;
            // Reported after each row, so the third of 40 files gives a processed count of 3
            // against a total of 40.
            progress?.Report(new LibraryScanProgress(folder.FolderPath, fileName, processed, candidates.Count));
        }

        transaction.Commit();
        // The count includes files whose rows already existed and were only updated.
        return processed;
    }

    public async Task<IReadOnlyList<LibraryTrack>> SearchAsync(string searchText, int limit = 200, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // The limit is clamped, so 0 or a negative value becomes 1 and 5000 becomes 1000.
        command.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, 1000));

        var tokens = SearchTextNormalizer.Tokenize(searchText);
        // When Tokenize yields nothing, the query lists all non-bad tracks with favorites first
        // instead of filtering.
        if (tokens.Count == 0)
        {
            command.CommandText = """
                SELECT file_path, file_name, artist, title, extension, library_root, is_favorite, is_bad
                FROM library_tracks
                WHERE is_bad = 0
                ORDER BY is_favorite DESC, artist, title, file_name
                LIMIT @limit;
                """;
        }
        else
        {
            var conditions = new List<string>();
            for (var index = 0; index < tokens.Count; index++)
            {
                // Each token gets its own parameter, so only generated names reach the SQL text
                // and the token values are bound. Two tokens "abba" and "dancing" give search_text
                // LIKE @token0 AND search_text LIKE @token1, bound to "%abba%" and "%dancing%", so
                // a row must contain both.
                var parameterName = $"@token{index}";
                conditions.Add($"search_text LIKE {parameterName}");
                command.Parameters.AddWithValue(parameterName, $"%{tokens[index]}%");
            }

            command.CommandText = $"""
                SELECT file_path, file_name, artist, title, extension, library_root, is_favorite, is_bad
                FROM library_tracks
                WHERE is_bad = 0 AND {string.Join(" AND ", conditions)}
                ORDER BY is_favorite DESC, artist, title, file_name
                LIMIT @limit;
                """;
        }

        var results = new List<LibraryTrack>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Cancellation is checked per row; when it throws, the rows gathered so far are
            // discarded.
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(ReadTrack(reader));
        }

        return results;
    }

    public async Task<int> GetTrackCountAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM library_tracks;";
        // COUNT(*) includes tracks marked bad, which SearchAsync never returns.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Each call returns a new, unopened connection that the caller opens and disposes. Creating
    /// the parent folder first lets SQLite create the database file on first open.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        var directory = Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return new SqliteConnection($"Data Source={_databasePath}");
    }

    private static bool IsSupportedExtension(string path)
        => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static void Upsert(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string filePath,
        string fileName,
        TrackMetadata metadata,
        string extension,
        string libraryRoot,
        string searchText,
        FileInfo fileInfo)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // For a new path the COALESCE subqueries find no row and the flags default to 0; for an
        // existing path the conflict branch updates every column except is_favorite and is_bad, so
        // those flags survive rescans.
        command.CommandText = """
            INSERT INTO library_tracks (
                file_path, file_name, artist, title, extension, library_root,
                is_favorite, is_bad, search_text, file_size, last_modified_utc)
            VALUES (
                @filePath, @fileName, @artist, @title, @extension, @libraryRoot,
                COALESCE((SELECT is_favorite FROM library_tracks WHERE file_path = @filePath), 0),
                COALESCE((SELECT is_bad FROM library_tracks WHERE file_path = @filePath), 0),
                @searchText, @fileSize, @lastModifiedUtc)
            ON CONFLICT(file_path) DO UPDATE SET
                file_name = excluded.file_name,
                artist = excluded.artist,
                title = excluded.title,
                extension = excluded.extension,
                library_root = excluded.library_root,
                search_text = excluded.search_text,
                file_size = excluded.file_size,
                last_modified_utc = excluded.last_modified_utc;
            """;
        command.Parameters.AddWithValue("@filePath", filePath);
        command.Parameters.AddWithValue("@fileName", fileName);
        command.Parameters.AddWithValue("@artist", metadata.Artist);
        command.Parameters.AddWithValue("@title", metadata.Title);
        command.Parameters.AddWithValue("@extension", extension);
        command.Parameters.AddWithValue("@libraryRoot", libraryRoot);
        command.Parameters.AddWithValue("@searchText", searchText);
        command.Parameters.AddWithValue("@fileSize", fileInfo.Length);
        // The round-trip "O" format stores the UTC time as ISO 8601 text with full precision.
        command.Parameters.AddWithValue("@lastModifiedUtc", fileInfo.LastWriteTimeUtc.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Column positions must match the SELECT lists in SearchAsync; any nonzero flag value reads as
    /// true.
    /// </summary>
    private static LibraryTrack ReadTrack(SqliteDataReader reader)
        => new(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetInt64(6) != 0,
            reader.GetInt64(7) != 0);
}
