/*
 * Given either half of a karaoke pair, finds the other file beside it by swapping the extension,
 * and reports the pair only when both files exist.
 */
using System.IO;

namespace ZalsaTia.Professional.Services;

public sealed record KaraokeFilePair(string Mp3Path, string CdgPath);

public static class KaraokeFilePairResolver
{
    public static bool TryResolve(string path, out KaraokeFilePair? pair)
    {
        pair = null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        var extension = Path.GetExtension(path);
        if (!extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".cdg", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The full path is used so the pair is absolute even for relative input; for example,
        // Songs\Track.cdg gives Songs\Track.mp3 in the same folder.
        var selectedPath = Path.GetFullPath(path);
        var mp3Path = extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            ? selectedPath
            : Path.ChangeExtension(selectedPath, ".mp3");
        var cdgPath = extension.Equals(".cdg", StringComparison.OrdinalIgnoreCase)
            ? selectedPath
            : Path.ChangeExtension(selectedPath, ".cdg");

        // If the companion is missing, the method returns false with the pair left null.
        if (!File.Exists(mp3Path) || !File.Exists(cdgPath))
            return false;

        pair = new KaraokeFilePair(mp3Path, cdgPath);
        return true;
    }
}
