using System.IO;
using System.IO.Compression;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional.Services;

/// <summary>
/// Renames karaoke zips and MP4 videos from one naming format to another. Source formats are the
/// LibraryNamingConvention keys (a "-tag" key reads the last part as the tag) or "custom", which
/// reads fields at chosen positions. New names join their fields with " - ".
/// </summary>
public sealed class KaraokeZipRenameService
{
    private const string CustomFormat = "custom";
    private const string TargetDelimiter = " - ";
    private const string SkippedItemsLogName = "rename-skipped.log";
    private static readonly string[] DelimiterCandidates = [" - ", " _ ", "_", "-"];

    /// <summary>
    /// Every file below a folder, hidden ones included. Subfolders that cannot be opened are
    /// skipped, because IgnoreInaccessible is on by default.
    /// </summary>
    internal static readonly EnumerationOptions FolderScanOptions = new() { RecurseSubdirectories = true, AttributesToSkip = 0 };

    public sealed record FileRenameProgress(int ProcessedItems, int TotalItems, string CurrentFilePath);

    public sealed record FileRenameResult(string FilePath, bool Success, string? ErrorMessage);

    /// <summary>
    /// The candidate found in most names; earlier candidates win ties, and " - " is the default.
    /// </summary>
    public static string DetectDelimiter(List<string> names)
    {
        return DelimiterCandidates
            .Select(candidate => (Candidate: candidate, Count: names.Count(name => name.Contains(candidate, StringComparison.Ordinal))))
            .Where(item => item.Count > 0)
            .OrderByDescending(item => item.Count)
            .Select(item => item.Candidate)
            .FirstOrDefault() ?? TargetDelimiter;
    }

    /// <summary>
    /// Guesses from the most common number of parts and whether first parts look like song IDs
    /// (one word with a digit, such as "SC8125-03"). Two fields read as artist-title, three as
    /// artist-title-tag; anything else needs the custom positions.
    /// </summary>
    public static string DetectSourceFormat(List<string> names, string delimiter)
    {
        var splitNames = names.Select(name => SplitName(name, delimiter)).Where(parts => parts.Length > 0).ToList();
        if (splitNames.Count == 0)
        {
            return LibraryNamingConvention.ArtistTitle;
        }

        var partCount = splitNames.GroupBy(parts => parts.Length).OrderByDescending(group => group.Count()).First().Key;
        var hasSongId = splitNames.Count(parts => LooksLikeSongId(parts[0])) * 2 > splitNames.Count;
        return (partCount - (hasSongId ? 1 : 0), hasSongId) switch
        {
            (2, false) => LibraryNamingConvention.ArtistTitle,
            (3, false) => LibraryNamingConvention.ArtistTitleTag,
            (2, true) => LibraryNamingConvention.SongIdArtistTitle,
            (3, true) => LibraryNamingConvention.SongIdArtistTitleTag,
            _ => CustomFormat
        };
    }

    /// <summary>
    /// One row for every zip and MP4 below the folder, with its fields read in the source format
    /// and its new name worked out.
    /// </summary>
    public List<FileRenamePreviewItem> BuildPreview(
        string folder,
        string sourceFormat,
        string targetFormat,
        string delimiter,
        bool includeTag,
        string targetTag,
        int? songIdPosition,
        int artistPosition,
        int titlePosition)
    {
        var items = new List<FileRenamePreviewItem>();
        foreach (var filePath in Directory.EnumerateFiles(folder, "*.*", FolderScanOptions)
                     .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".zip" or ".mp4")
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            var parts = SplitName(Path.GetFileNameWithoutExtension(filePath), delimiter);
            var fields = sourceFormat == CustomFormat
                ? ReadCustomFields(parts, songIdPosition, artistPosition, titlePosition)
                : ReadFields(parts, LibraryNamingConvention.Normalize(sourceFormat));
            var item = new FileRenamePreviewItem
            {
                FilePath = filePath,
                FileType = Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant(),
                OriginalName = Path.GetFileName(filePath),
                SongId = fields?.SongId ?? string.Empty,
                Artist = fields?.Artist ?? string.Empty,
                Title = fields?.Title ?? string.Empty,
                Tag = fields?.Tag ?? string.Empty
            };

            if (fields is null)
            {
                item.Status = "The name does not match the source format.";
                item.CanRename = false;
            }
            else
            {
                RecalculatePreviewItem(item, targetFormat, includeTag, targetTag);
            }

            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// Works out the new name from the item's own fields. With the tag included, the target tag is
    /// used, or the item's own tag when that box is blank.
    /// </summary>
    public void RecalculatePreviewItem(FileRenamePreviewItem item, string targetFormat, bool includeTag, string targetTag)
    {
        var target = LibraryNamingConvention.Normalize(targetFormat);
        var withSongId = target is LibraryNamingConvention.SongIdArtistTitle or LibraryNamingConvention.SongIdTitleArtist;
        var titleFirst = target is LibraryNamingConvention.TitleArtist or LibraryNamingConvention.SongIdTitleArtist;
        var tag = string.IsNullOrWhiteSpace(targetTag) ? item.Tag : targetTag;

        string? problem = null;
        if (string.IsNullOrWhiteSpace(item.Artist) || string.IsNullOrWhiteSpace(item.Title))
        {
            problem = "Artist and title are required.";
        }
        else if (withSongId && string.IsNullOrWhiteSpace(item.SongId))
        {
            problem = "A song ID is required for this format.";
        }

        var fields = new List<string>();
        if (withSongId)
        {
            fields.Add(item.SongId);
        }

        fields.AddRange(titleFirst ? [item.Title, item.Artist] : [item.Artist, item.Title]);
        if (includeTag && !string.IsNullOrWhiteSpace(tag))
        {
            fields.Add(tag);
        }

        item.ProposedName = string.Join(TargetDelimiter, fields.Select(field => field.Trim())) + Path.GetExtension(item.FilePath);
        var targetPath = Path.Combine(Path.GetDirectoryName(item.FilePath) ?? string.Empty, item.ProposedName);
        if (problem is null && string.Equals(item.ProposedName, item.OriginalName, StringComparison.Ordinal))
        {
            problem = "Already named this way.";
        }
        else if (problem is null && IsOtherExistingFile(item.FilePath, targetPath))
        {
            problem = "A file with the new name already exists.";
        }

        item.Status = problem ?? "Ready";
        item.CanRename = problem is null;
    }

    /// <summary>
    /// Renames each item; a failure skips that item and the rest go on. A zip first gets its inner
    /// MP3/CDG pair renamed to the new base name.
    /// </summary>
    public List<FileRenameResult> ApplyRename(IReadOnlyList<FileRenamePreviewItem> items, IProgress<FileRenameProgress>? progress)
    {
        var results = new List<FileRenameResult>();
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            try
            {
                var targetPath = Path.Combine(Path.GetDirectoryName(item.FilePath) ?? string.Empty, item.ProposedName);
                if (IsOtherExistingFile(item.FilePath, targetPath))
                {
                    throw new IOException("A file with the new name already exists.");
                }

                if (item.FileType == "ZIP")
                {
                    RenameArchivePair(item.FilePath, Path.GetFileNameWithoutExtension(item.ProposedName));
                }

                File.Move(item.FilePath, targetPath);
                results.Add(new FileRenameResult(targetPath, true, null));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                results.Add(new FileRenameResult(item.FilePath, false, exception.Message));
            }

            progress?.Report(new FileRenameProgress(index + 1, items.Count, item.FilePath));
        }

        return results;
    }

    /// <summary>
    /// Writes the skipped files and their reasons to rename-skipped.log in the folder; nothing is
    /// written when every rename succeeded.
    /// </summary>
    public static void WriteSkippedItemsLog(string folder, IEnumerable<FileRenameResult> results)
    {
        var lines = results.Where(result => !result.Success)
            .Select(result => $"{result.FilePath}\t{result.ErrorMessage}")
            .ToList();
        if (lines.Count == 0)
        {
            return;
        }

        File.WriteAllLines(Path.Combine(folder, SkippedItemsLogName), [$"Skipped on {DateTime.Now:yyyy-MM-dd HH:mm:ss}", .. lines]);
    }

    private sealed record NameFields(string SongId, string Artist, string Title, string Tag);

    private static string[] SplitName(string name, string delimiter) =>
        string.IsNullOrEmpty(delimiter)
            ? [name.Trim()]
            : name.Split(delimiter, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool LooksLikeSongId(string part) =>
        !part.Contains(' ') && part.Any(char.IsDigit);

    /// <summary>
    /// As the library reads names: the tag is the last part, the song ID the first, and the
    /// second field takes every part left after the first.
    /// </summary>
    private static NameFields? ReadFields(string[] parts, string format)
    {
        var tag = string.Empty;
        if (format.EndsWith("-tag", StringComparison.Ordinal))
        {
            tag = parts.LastOrDefault() ?? string.Empty;
            parts = parts.SkipLast(1).ToArray();
            format = format[..^"-tag".Length];
        }

        var songId = string.Empty;
        if (format.StartsWith("songid-", StringComparison.Ordinal))
        {
            songId = parts.FirstOrDefault() ?? string.Empty;
            parts = parts.Skip(1).ToArray();
        }

        if (parts.Length < 2)
        {
            return null;
        }

        var rest = string.Join(TargetDelimiter, parts.Skip(1));
        return format.EndsWith("title-artist", StringComparison.Ordinal)
            ? new NameFields(songId, rest, parts[0], tag)
            : new NameFields(songId, parts[0], rest, tag);
    }

    /// <summary>
    /// Positions count from 1; the song ID is optional and no tag is read.
    /// </summary>
    private static NameFields? ReadCustomFields(string[] parts, int? songIdPosition, int artistPosition, int titlePosition)
    {
        string? At(int? position) => position is >= 1 && position <= parts.Length ? parts[position.Value - 1] : null;

        var artist = At(artistPosition);
        var title = At(titlePosition);
        if (artist is null || title is null || (songIdPosition is not null && At(songIdPosition) is null))
        {
            return null;
        }

        return new NameFields(At(songIdPosition) ?? string.Empty, artist, title, string.Empty);
    }

    /// <summary>
    /// A target that is the same file (a change of case only) does not count as taken.
    /// </summary>
    private static bool IsOtherExistingFile(string sourcePath, string targetPath) =>
        File.Exists(targetPath) && !string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the pair as KaraokeArchiveExtractor does (the first MP3 with a CDG of the same name,
    /// ignoring case) and renames both entries in place, keeping their folder inside the zip.
    /// </summary>
    private static void RenameArchivePair(string zipPath, string newBaseName)
    {
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update);
        var entries = archive.Entries.ToList();
        foreach (var mp3 in entries.Where(entry => HasExtension(entry, ".mp3")))
        {
            var baseName = Path.GetFileNameWithoutExtension(mp3.Name);
            var cdg = entries.FirstOrDefault(entry => HasExtension(entry, ".cdg") &&
                string.Equals(Path.GetFileNameWithoutExtension(entry.Name), baseName, StringComparison.OrdinalIgnoreCase));
            if (cdg is not null)
            {
                RenameEntry(archive, mp3, newBaseName + ".mp3");
                RenameEntry(archive, cdg, newBaseName + ".cdg");
                return;
            }
        }

        throw new InvalidDataException("The ZIP does not contain an MP3 and a CDG file with the same name.");
    }

    private static bool HasExtension(ZipArchiveEntry entry, string extension) =>
        Path.GetExtension(entry.Name).Equals(extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zip entries cannot be renamed, so the content is copied to a new entry and the old one
    /// deleted.
    /// </summary>
    private static void RenameEntry(ZipArchive archive, ZipArchiveEntry entry, string newName)
    {
        var newFullName = entry.FullName[..^entry.Name.Length] + newName;
        if (newFullName == entry.FullName)
        {
            return;
        }

        var copy = archive.CreateEntry(newFullName);
        copy.LastWriteTime = entry.LastWriteTime;
        using (var source = entry.Open())
        using (var destination = copy.Open())
        {
            source.CopyTo(destination);
        }

        entry.Delete();
    }
}
