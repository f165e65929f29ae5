/*
 * Builds playable media entries from a file path or a YouTube video id, choosing the kind, source
 * label and capabilities for each.
 */
namespace ZalsaTia.Professional.Core.Media;

public sealed record PlayableMediaSource(string DisplayName, string Location, MediaSourceKind Kind, string SourceLabel, MediaCapabilities Capabilities)
{
    public static PlayableMediaSource FromFile(string filePath, string? libraryRoot = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        // The extension is lowercased first, so both .zip and .ZIP become KaraokeZip and anything
        // else is LocalFile.
        MediaSourceKind kind = extension == ".zip" ? MediaSourceKind.KaraokeZip : MediaSourceKind.LocalFile;
        // The label is the library root's last folder name, e.g. C:\Songs\ gives Songs; trimming
        // the separator keeps GetFileName from returning empty.
        string source = string.IsNullOrWhiteSpace(libraryRoot) ? "File" : Path.GetFileName(Path.TrimEndingDirectorySeparator(libraryRoot));
        return new PlayableMediaSource(Path.GetFileNameWithoutExtension(filePath), Path.GetFullPath(filePath), kind, source, CapabilityPolicy.ForFileExtension(extension));
    }

    public static PlayableMediaSource FromYouTube(string videoId, string title)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoId);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        return new PlayableMediaSource(title.Trim(), videoId.Trim(), MediaSourceKind.YouTube, "YouTube", CapabilityPolicy.ForYouTube());
    }
}
