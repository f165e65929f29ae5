/*
 * One indexed library file, with its parsed artist and title, its library root, a comment, and
 * favorite and bad flags.
 */
using System.IO;

namespace ZalsaTia.Professional.Models;

public sealed class LibraryTrack
{
    public required string FilePath { get; init; }
    public string Comment { get; init; } = string.Empty;
    public bool IsFavorite { get; init; }
    public bool IsBad { get; init; }
    public required string FileName { get; init; }
    public required string Artist { get; init; }
    public required string Title { get; init; }
    public required string Extension { get; init; }
    public required string LibraryRoot { get; init; }

    public string SearchDisplay
    {
        get
        {
            // Takes the name of the file's parent folder, trimming trailing separators first so
            // that the last path segment is what gets returned. Example: D:\Karaoke\Hits\song.mp3
            // gives "Hits\song.mp3". When no folder name comes out, only FileName is shown.
            var albumFolder = Path.GetFileName(Path.GetDirectoryName(FilePath)?.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            return string.IsNullOrWhiteSpace(albumFolder)
                ? FileName
                : $"{albumFolder}\\{FileName}";
        }
    }
}
