/*
 * Controls a WPF MediaElement in manual mode on behalf of IVideoPlaybackEngine. The engine keeps
 * the source, volume and a pending seek itself, so they survive attaching a host later or
 * switching to another host. AttachHost subscribes to the element's events and reassigns the
 * remembered source, while DetachHost unsubscribes, stops and clears the element. A seek requested
 * before the duration is known is stored and applied after MediaOpened through a
 * background-priority dispatcher call. IsPlaying is tracked from the engine's own calls and from
 * the end and failure events, not read from the element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZalsaTia.Professional.Services;

public sealed class MediaFoundationVideoPlaybackEngine : IVideoPlaybackEngine, IDisposable
{
    private MediaElement? _attachedHost;
    private Uri? _loadedSource;
    private bool _disposed;
    private bool _isPlaying;
    private int _volume = 100;
    /// <summary>
    /// -1 means no seek is pending.
    /// </summary>
    private long _pendingSeekMilliseconds = -1;

    public bool IsPlaying => _isPlaying;

    public long PositionMilliseconds
    {
        // Reads 0 when no host is attached and clamps negative positions to 0.
        get => _attachedHost?.Position is { } position
            ? Math.Max(0, (long)position.TotalMilliseconds)
            : 0;
        // Negative values seek to 0. The target is kept as pending when there is no host or the
        // duration is not yet known.
        set
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var target = Math.Max(0, value);
            if (_attachedHost is null)
            {
                _pendingSeekMilliseconds = target;
                return;
            }

            if (CanSeek(_attachedHost))
            {
                _attachedHost.Position = TimeSpan.FromMilliseconds(target);
                _pendingSeekMilliseconds = -1;
            }
            else
            {
                _pendingSeekMilliseconds = target;
            }
        }
    }

    /// <summary>
    /// Reads 0 until the element reports a duration.
    /// </summary>
    public long DurationMilliseconds => _attachedHost?.NaturalDuration.HasTimeSpan == true
        ? Math.Max(0, (long)_attachedHost.NaturalDuration.TimeSpan.TotalMilliseconds)
        : 0;

    public int Volume
    {
        get => _volume;
        set
        {
            // For example, 150 is stored as 100 and sent to the element as 1.0, and -5 becomes 0.
            _volume = Math.Clamp(value, 0, 100);
            if (_attachedHost is not null)
            {
                _attachedHost.Volume = _volume / 100d;
            }
        }
    }

    public event EventHandler? PlaybackEnded;

    /// <summary>
    /// Throws for anything but a MediaElement and does nothing when the same element is attached
    /// again. Manual load and unload behavior leaves playback entirely to this engine's calls.
    /// </summary>
    public void AttachHost(object host)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (host is not MediaElement mediaElement)
        {
            throw new ArgumentException("Host must be a WPF MediaElement.", nameof(host));
        }

        if (ReferenceEquals(_attachedHost, mediaElement))
        {
            return;
        }

        DetachHost();
        _attachedHost = mediaElement;
        _attachedHost.LoadedBehavior = MediaState.Manual;
        _attachedHost.UnloadedBehavior = MediaState.Manual;
        _attachedHost.Volume = _volume / 100d;
        _attachedHost.MediaOpened += AttachedHost_MediaOpened;
        _attachedHost.MediaEnded += AttachedHost_MediaEnded;
        _attachedHost.MediaFailed += AttachedHost_MediaFailed;

        // The source is restored without playing, so IsPlaying stays false after a host switch.
        if (_loadedSource is not null)
        {
            _attachedHost.Source = _loadedSource;
        }
    }

    /// <summary>
    /// Keeps the remembered source and any pending seek, so attaching again can restore the source.
    /// </summary>
    public void DetachHost()
    {
        if (_attachedHost is null)
        {
            return;
        }

        _attachedHost.MediaOpened -= AttachedHost_MediaOpened;
        _attachedHost.MediaEnded -= AttachedHost_MediaEnded;
        _attachedHost.MediaFailed -= AttachedHost_MediaFailed;
        _attachedHost.Stop();
        _attachedHost.Source = null;
        _attachedHost = null;
        _isPlaying = false;
    }

    /// <summary>
    /// The path must form an absolute URI or the constructor throws. Without a host, the source is
    /// only remembered. With one, playback starts from zero.
    /// </summary>
    public void Load(string path)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _loadedSource = new Uri(path, UriKind.Absolute);

        if (_attachedHost is null)
        {
            return;
        }

        _attachedHost.Source = _loadedSource;
        _attachedHost.Position = TimeSpan.Zero;
        _attachedHost.Play();
        _isPlaying = true;
    }

    public void Play()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_attachedHost is null)
        {
            return;
        }

        _attachedHost.Play();
        _isPlaying = true;
    }

    /// <summary>
    /// Pause and Stop are silently ignored after disposal, whereas Play throws.
    /// </summary>
    public void Pause()
    {
        if (_disposed || _attachedHost is null)
        {
            return;
        }

        _attachedHost.Pause();
        _isPlaying = false;
    }

    public void Stop()
    {
        if (_disposed || _attachedHost is null)
        {
            return;
        }

        _attachedHost.Stop();
        _isPlaying = false;
        // Stop also cancels any pending seek.
        _pendingSeekMilliseconds = -1;
    }

    /// <summary>
    /// Calling it more than once has no further effect.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DetachHost();
    }

    /// <summary>
    /// The seek is deferred to background priority. The value is captured first, and the host is
    /// checked again because it may have been detached in the meantime.
    /// </summary>
    private void AttachedHost_MediaOpened(object? sender, RoutedEventArgs e)
    {
        if (_attachedHost is null || _pendingSeekMilliseconds < 0 || !CanSeek(_attachedHost))
        {
            return;
        }

        var pendingSeekMilliseconds = _pendingSeekMilliseconds;
        _attachedHost.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_attachedHost is null || !CanSeek(_attachedHost))
            {
                return;
            }

            _attachedHost.Position = TimeSpan.FromMilliseconds(pendingSeekMilliseconds);
            _pendingSeekMilliseconds = -1;
        }), DispatcherPriority.Background);
    }

    private void AttachedHost_MediaEnded(object? sender, RoutedEventArgs e)
    {
        _isPlaying = false;
        // The flag is reset first, so handlers see IsPlaying as false.
        PlaybackEnded?.Invoke(this, EventArgs.Empty);
    }

    private void AttachedHost_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        _isPlaying = false;
    }

    /// <summary>
    /// A duration that is not yet known means the media cannot be positioned.
    /// </summary>
    private static bool CanSeek(MediaElement element)
    {
        return element.NaturalDuration.HasTimeSpan;
    }
}
