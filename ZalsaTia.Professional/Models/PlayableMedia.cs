/*
 * Turns a playlist entry, a file path or a YouTube video ID into a PlayableMedia that records what
 * to play, its display name and its MediaKind. FromPlaylistEntry sends YouTube entries to
 * FromYouTube and every other source type to FromPath. FromPath first checks that the file exists
 * and then prefers an MP3 and CDG pair found by KaraokeFilePairResolver. Otherwise it picks the
 * kind from the lowercased extension, throwing for a lone CDG or for any unsupported type.
 */
using ZalsaTia.Professional.Services;
using System.IO;

namespace ZalsaTia.Professional.Models;

public sealed class PlayableMedia
{
    public required string SourcePath { get; init; }
    public required string DisplayName { get; init; }
    public required MediaKind Kind { get; init; }
    public string? PreviewImageUrl { get; init; }
    public string? KaraokeGraphicsPath { get; init; }

    public static PlayableMedia FromPlaylistEntry(PlaylistEntry entry)
    {
        // Request entries also go to FromPath, so they need a FilePath that points to an existing
        // file.
        return entry.SourceType == PlaylistSourceType.YouTube
            ? FromYouTube(entry.SourceReference, entry.TrackTitle, entry.PreviewImageUrl)
            : FromPath(entry.FilePath);
    }

    public static PlayableMedia FromPath(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The selected file does not exist.", path);
        }

        // Lowercasing lets ".MP3" and ".mp3" match the same cases below.
        var extension = Path.GetExtension(path).ToLowerInvariant();

        // Either half of a pair gives the same result: SourcePath is the MP3, KaraokeGraphicsPath
        // is the CDG, and the name is the MP3's file name without its extension.
        if ((extension == ".mp3" || extension == ".cdg") &&
            KaraokeFilePairResolver.TryResolve(path, out var pair))
        {
            return new PlayableMedia
            {
                SourcePath = pair.Mp3Path,
                KaraokeGraphicsPath = pair.CdgPath,
                DisplayName = Path.GetFileNameWithoutExtension(pair.Mp3Path),
                Kind = MediaKind.KaraokeFilePair
            };
        }

        // Zip files drop their extension from the display name, while MP3, MP4 and AVI files keep
        // it. A CDG that reaches this point had no matching MP3.
        return extension switch
        {
            ".zip" => new PlayableMedia
            {
                SourcePath = path,
                DisplayName = Path.GetFileNameWithoutExtension(path),
                Kind = MediaKind.KaraokeZip
            },
            ".mp3" => new PlayableMedia
            {
                SourcePath = path,
                DisplayName = Path.GetFileName(path),
                Kind = MediaKind.Audio
            },
            ".cdg" => throw new InvalidDataException(
                "The selected CDG file does not have a matching MP3 file with the same basename."),
            ".mp4" => new PlayableMedia
            {
                SourcePath = path,
                DisplayName = Path.GetFileName(path),
                Kind = MediaKind.Video
            },
            ".avi" => new PlayableMedia
            {
                SourcePath = path,
                DisplayName = Path.GetFileName(path),
                Kind = MediaKind.Video
            },
            _ => throw new NotSupportedException($"Unsupported file type: {extension}")
        };
    }

    public static PlayableMedia FromYouTube(string videoId, string displayName, string? previewImageUrl = null)
    {
        // Blank or whitespace-only IDs are rejected, and the ID that is stored is trimmed.
        if (string.IsNullOrWhiteSpace(videoId))
        {
            throw new ArgumentException("A YouTube video ID is required.", nameof(videoId));
        }

        return new PlayableMedia
        {
            SourcePath = videoId.Trim(),
            DisplayName = displayName,
            Kind = MediaKind.YouTubeVideo,
            PreviewImageUrl = previewImageUrl
        };
    }
}
