/*
 * Enumerates five media source kinds, from local files to background music.
 */
namespace ZalsaTia.Professional.Core.Media;

public enum MediaSourceKind
{
    LocalFile,

    LibraryTrack,

    KaraokeZip,

    YouTube,

    BackgroundMusic
}
