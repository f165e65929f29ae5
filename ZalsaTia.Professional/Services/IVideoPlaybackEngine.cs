/*
 * Contract for a disposable video player that is attached to a host object and loads a path. It
 * offers play, pause and stop, reports or sets position and volume, reports duration, and raises
 * PlaybackEnded.
 */
namespace ZalsaTia.Professional.Services;

public interface IVideoPlaybackEngine : IDisposable
{
    event EventHandler? PlaybackEnded;

    bool IsPlaying { get; }
    long PositionMilliseconds { get; set; }
    long DurationMilliseconds { get; }
    int Volume { get; set; }
    void AttachHost(object host);
    void DetachHost();

    void Load(string path);

    void Play();
    void Pause();
    void Stop();
}
