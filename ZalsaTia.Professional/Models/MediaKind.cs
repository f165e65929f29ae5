/*
 * Kinds of playable source that PlayableMedia tells apart.
 */
namespace ZalsaTia.Professional.Models;

public enum MediaKind
{
    Audio,
    Video,
    KaraokeZip,
    KaraokeFilePair,
    YouTubeVideo
}
