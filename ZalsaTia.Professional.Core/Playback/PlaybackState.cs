/*
 * Enumerates eight playback states, with separate karaoke and background playing states.
 */
namespace ZalsaTia.Professional.Core.Playback;

public enum PlaybackState
{
    Idle,
    Previewing,
    Queued,
    PlayingKaraoke,
    PlayingBackground,
    Paused,
    Stopping,
    Transitioning
}
