/*
 * Extracts a karaoke ZIP into its own temporary folder and returns the folder along with the first
 * MP3 whose base name matches a CDG file. The returned archive owns the folder: disposing it
 * deletes the folder and every extracted file, quietly ignoring failures.
 */
using System.IO;
using System.IO.Compression;

namespace ZalsaTia.Professional.Services;

public sealed class KaraokeArchive : IDisposable
{
    public KaraokeArchive(string workingDirectory, string mp3Path, string cdgPath, string title)
    {
        WorkingDirectory = workingDirectory;
        Mp3Path = mp3Path;
        CdgPath = cdgPath;
        Title = title;
    }

    public string WorkingDirectory { get; }
    public string Mp3Path { get; }
    public string CdgPath { get; }
    public string Title { get; }

    public void Dispose()
    {
        // Errors such as a file still in use are swallowed, so disposal never throws.
        try
        {
            if (Directory.Exists(WorkingDirectory))
                Directory.Delete(WorkingDirectory, recursive: true);
        }
        catch
        {
        }
    }
}

public static class KaraokeArchiveExtractor
{
    public static KaraokeArchive Extract(string zipPath)
    {
        // A fresh GUID subfolder under the temp path keeps each extraction apart from the others.
        var workingDirectory = Path.Combine(Path.GetTempPath(), "ZalsaTia.Professional", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingDirectory);
        try
        {
            ZipFile.ExtractToDirectory(zipPath, workingDirectory);

            var mp3Files = Directory.GetFiles(workingDirectory, "*.mp3", SearchOption.AllDirectories);
            var cdgFiles = Directory.GetFiles(workingDirectory, "*.cdg", SearchOption.AllDirectories);
            if (mp3Files.Length == 0 || cdgFiles.Length == 0)
                throw new InvalidDataException("The selected ZIP does not contain both an MP3 file and a CDG file.");

            // Files are paired by base name, case-insensitively and across subfolders; for
            // example, Song.mp3 and song.CDG pair with the title Song. The first MP3 in search
            // order that has a match wins.
            foreach (var mp3Path in mp3Files)
            {
                var baseName = Path.GetFileNameWithoutExtension(mp3Path);
                var cdgPath = cdgFiles.FirstOrDefault(path => string.Equals(Path.GetFileNameWithoutExtension(path), baseName, StringComparison.OrdinalIgnoreCase));
                if (cdgPath is not null)
                    return new KaraokeArchive(workingDirectory, mp3Path, cdgPath, baseName);
            }

            throw new InvalidDataException("No matching MP3/CDG pair with the same basename was found in the ZIP file.");
        }
        catch
        {
            // A failed extraction or an archive without a pair leaves nothing behind; like
            // Dispose, the delete is best effort.
            try
            {
                Directory.Delete(workingDirectory, recursive: true);
            }
            catch
            {
            }

            // The original exception is rethrown after the cleanup attempt.
            throw;
        }
    }
}
