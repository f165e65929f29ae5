/*
 * Maps a file extension, or a YouTube source, to a fixed set of six capability flags; extensions
 * match case-insensitively with or without a leading dot, and any unrecognized extension gets
 * every flag false.
 */
namespace ZalsaTia.Professional.Core.Media;

public static class CapabilityPolicy
{
    public static MediaCapabilities ForFileExtension(string extension)
    {
        // This makes "MP3", "mp3" and ".Mp3" all normalize to ".mp3".
        var normalized = extension.StartsWith('.')
            ? extension.ToLowerInvariant()
            : "." + extension.ToLowerInvariant();

        return normalized switch
        {
            ".zip" => new MediaCapabilities(true, true, true, true, true, true),
            ".mp3" => new MediaCapabilities(true, true, true, true, false, true),
            ".mp4" or ".avi" => new MediaCapabilities(true, true, false, false, false, true),
            ".m4a" => new MediaCapabilities(true, true, false, false, false, false),
            _ => new MediaCapabilities(false, false, false, false, false, false)
        };
    }

    public static MediaCapabilities ForYouTube() =>
        new(true, true, false, false, false, true);
}
