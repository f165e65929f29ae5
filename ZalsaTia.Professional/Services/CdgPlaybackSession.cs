/*
 * Plays an MP3 through a pitch and tempo stage, a peak meter and a wave-out device, and keeps an
 * optional CDG picture in step with the audio. Reported position and graphics come from a clock
 * that turns the bytes the device has played since a known source position into source time. Every
 * seek, stop and tempo change stops output, moves the reader, flushes the stage and re-anchors
 * that clock. A 16 ms dispatcher timer runs only while playing; it redraws the graphics from that
 * time and raises completion once near the end. After disposal, calls return quietly, except Play,
 * which throws.
 */
using Karaoke.Cdg;
using NAudio.Wave;
using SoundTouch.Net.NAudioSupport;
using System.Windows.Threading;

namespace ZalsaTia.Professional.Services;

public sealed class CdgPlaybackSession : IDisposable
{
    private const int MinimumKeyChange = -5;
    private const int MaximumKeyChange = 5;
    /// <summary>
    /// Tempo bounds in percent, applied at construction and in SetTempoChange; for example, 150
    /// becomes 100 and -80 becomes -50.
    /// </summary>
    private const int MinimumTempoChangePercent = -50;
    private const int MaximumTempoChangePercent = 100;
    private readonly AudioFileReader _audioFileReader;
    private readonly SoundTouchWaveStream _audioPlaybackStream;
    private readonly PeakMeterWaveProvider _peakMeter;
    private readonly WaveOutEvent _waveOut;
    private readonly DispatcherTimer _timer;
    private readonly CdgRenderer? _renderer;
    private readonly CdgPlaybackClock _playbackClock;
    /// <summary>
    /// Source time where playback begins and where Stop returns to: zero, or the auto-queue offset
    /// capped at the track length.
    /// </summary>
    private readonly TimeSpan _startCueTime;
    /// <summary>
    /// Set once PlaybackCompleted fires so the timer raises it only once; Play and Reposition clear
    /// it.
    /// </summary>
    private bool _completionRaised;
    private bool _isDisposed;

    public CdgPlaybackSession(
        string mp3Path,
        string? cdgPath,
        int keyChange,
        int tempoChangePercent,
        bool autoQueueEnabled,
        int autoQueueSeconds,
        string? audioOutputDeviceName)
    {
        // Without a CDG file (an MP3 alone) the same audio chain plays with no graphics.
        _renderer = cdgPath is null ? null : new CdgRenderer(cdgPath);
        _audioFileReader = new AudioFileReader(mp3Path);
        // The reader is positioned at the cue before the stage wraps it, so the first samples
        // played come from the cue point.
        _startCueTime = GetCueStartTime(autoQueueEnabled, autoQueueSeconds, _audioFileReader.TotalTime);
        _audioFileReader.CurrentTime = _startCueTime;
        _audioPlaybackStream = new SoundTouchWaveStream(_audioFileReader)
        {
            PitchSemiTones = keyChange,
            TempoChange = Math.Clamp(tempoChangePercent, MinimumTempoChangePercent, MaximumTempoChangePercent)
        };
        _waveOut = new WaveOutEvent
        {
            DeviceNumber = AudioOutputDeviceService.ResolveWaveOutDeviceNumber(audioOutputDeviceName)
        };
        _peakMeter = new PeakMeterWaveProvider(_audioPlaybackStream);
        _waveOut.Init(_peakMeter);
        _playbackClock = new CdgPlaybackClock(_audioFileReader.TotalTime);
        // The clock is anchored to the cue with the device position before anything has played, so
        // its later source times count from the cue.
        ReanchorPlaybackClock(_startCueTime);

        // Created stopped, and Play starts it; 16 ms gives about 60 redraws per second at render
        // priority on the dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _timer.Tick += OnTimerTick;
    }

    public CdgRenderer? Renderer => _renderer;
    public bool IsPlaying => !_isDisposed && _waveOut.PlaybackState == PlaybackState.Playing;
    public TimeSpan CurrentTime => GetSynchronizedSourceTime();
    public TimeSpan Duration => _audioFileReader.TotalTime;
    /// <summary>
    /// Read back from the stage and the reader and rounded; a reader volume of 0.375 makes
    /// VolumePercent read 38.
    /// </summary>
    public int KeyChange => (int)Math.Round(_audioPlaybackStream.PitchSemiTones);
    public int TempoChangePercent => (int)Math.Round(_audioPlaybackStream.TempoChange);
    public int VolumePercent => (int)Math.Round(_audioFileReader.Volume * 100.0);
    public StereoPeakLevel GetAndResetPeakLevel() => _isDisposed ? StereoPeakLevel.Silent : _peakMeter.GetAndResetPeakLevel();

    public event EventHandler? PlaybackCompleted;

    public void SetKeyChange(int keyChange)
    {
        if (_isDisposed)
            return;

        // Pitch changes in place without stopping output; values outside -5..5 are clamped, so 7
        // becomes 5.
        _audioPlaybackStream.PitchSemiTones = Math.Clamp(keyChange, MinimumKeyChange, MaximumKeyChange);
    }

    public void SetTempoChange(int tempoChangePercent)
    {
        if (_isDisposed)
            return;

        // Source time is captured first, while the old anchor and tempo still describe what has
        // been played.
        var currentSourceTime = GetSynchronizedSourceTime();
        var wasPlaying = _waveOut.PlaybackState == PlaybackState.Playing;
        _timer.Stop();

        if (_waveOut.PlaybackState != PlaybackState.Stopped)
            _waveOut.Stop();

        // The reader returns to the captured point and the stage is flushed, so audio resumes from
        // there with nothing left over from the old tempo.
        _audioFileReader.CurrentTime = currentSourceTime;
        _audioPlaybackStream.Flush();
        _audioPlaybackStream.TempoChange = Math.Clamp(
            tempoChangePercent,
            MinimumTempoChangePercent,
            MaximumTempoChangePercent);
        // Re-anchoring must follow the tempo assignment, because ReanchorPlaybackClock reads the
        // new rate through TempoChangePercent.
        ReanchorPlaybackClock(currentSourceTime);

        // Only a session that was playing resumes; a paused one ends stopped at the captured
        // point.
        if (wasPlaying)
        {
            _waveOut.Play();
            _timer.Start();
        }

        UpdateRenderer();
    }

    public void SetVolume(int volumePercent)
    {
        if (_isDisposed)
            return;

        // Clamped to 0..100 and stored on the reader as a fraction, so 150 gives 1.0 and 40 gives
        // 0.4.
        _audioFileReader.Volume = Math.Clamp(volumePercent, 0, 100) / 100f;
    }

    public void Play()
    {
        ThrowIfDisposed();
        // Clearing the flag lets a replayed track raise completion again.
        _completionRaised = false;
        _waveOut.Play();
        _timer.Start();
        UpdateRenderer();
    }

    public void Pause()
    {
        if (_isDisposed)
            return;

        _waveOut.Pause();
        _timer.Stop();
    }

    public void Stop()
    {
        if (_isDisposed)
            return;

        _timer.Stop();
        if (_waveOut.PlaybackState != PlaybackState.Stopped)
            _waveOut.Stop();

        // Stop rewinds to the cue start rather than to zero and leaves output stopped.
        Reposition(_startCueTime, resumePlayback: false);
    }

    public void Seek(TimeSpan position)
    {
        if (_isDisposed)
            return;

        // Positions are clamped to the track, so -3 s becomes zero; playback resumes only if the
        // device was playing.
        var clamped = position;
        if (clamped < TimeSpan.Zero)
            clamped = TimeSpan.Zero;
        if (clamped > _audioFileReader.TotalTime)
            clamped = _audioFileReader.TotalTime;

        Reposition(clamped, resumePlayback: _waveOut.PlaybackState == PlaybackState.Playing);
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        // The flag is set first so every guarded member becomes a no-op, and the timer is stopped
        // and unhooked before the device and streams are disposed.
        _isDisposed = true;
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
        if (_waveOut.PlaybackState != PlaybackState.Stopped)
            _waveOut.Stop();

        // The device is disposed before the streams it pulls from.
        _waveOut.Dispose();
        _audioPlaybackStream.Dispose();
        _audioFileReader.Dispose();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        if (_isDisposed)
            return;

        // When the device is no longer playing, the timer stops. Completion fires only within 250
        // ms of a non-zero end, such as 179.8 s of a 180 s track, so stopping mid-song raises
        // nothing.
        if (_waveOut.PlaybackState != PlaybackState.Playing)
        {
            _timer.Stop();
            if (!_completionRaised &&
                _audioFileReader.TotalTime > TimeSpan.Zero &&
                _audioFileReader.CurrentTime >= _audioFileReader.TotalTime - TimeSpan.FromMilliseconds(250))
            {
                _completionRaised = true;
                PlaybackCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        // The last tick still redraws, so the graphics match the final position.
        UpdateRenderer();
    }

    private void UpdateRenderer()
    {
        if (_isDisposed)
            return;

        // Source time becomes a packet index by rounding; for example, 2 s maps to twice
        // CdgConstants.PacketRate.
        var targetPacket = (int)Math.Round(GetSynchronizedSourceTime().TotalSeconds * CdgConstants.PacketRate);
        _renderer?.SeekToPacket(targetPacket);
    }

    private void Reposition(TimeSpan sourcePosition, bool resumePlayback)
    {
        // Output is stopped before the reader moves and the stage is flushed, so playback restarts
        // cleanly from the new position. The clock is then re-anchored there and completion is
        // re-armed.
        _timer.Stop();
        if (_waveOut.PlaybackState != PlaybackState.Stopped)
            _waveOut.Stop();

        _completionRaised = false;
        _audioFileReader.CurrentTime = sourcePosition;
        _audioPlaybackStream.Flush();
        ReanchorPlaybackClock(sourcePosition);

        if (resumePlayback)
        {
            _waveOut.Play();
            _timer.Start();
        }

        UpdateRenderer();
    }

    private TimeSpan GetSynchronizedSourceTime()
    {
        return _playbackClock.GetSourcePosition(
            GetOutputPositionBytes(),
            _audioPlaybackStream.WaveFormat.AverageBytesPerSecond);
    }

    private void ReanchorPlaybackClock(TimeSpan sourcePosition)
    {
        _playbackClock.Reanchor(sourcePosition, GetOutputPositionBytes(), TempoChangePercent);
    }

    /// <summary>
    /// Negative device positions are treated as zero before they reach the clock.
    /// </summary>
    private long GetOutputPositionBytes() => Math.Max(0L, _waveOut.GetPosition());

    private static TimeSpan GetCueStartTime(bool autoQueueEnabled, int autoQueueSeconds, TimeSpan totalTime)
    {
        if (!autoQueueEnabled)
            return TimeSpan.Zero;

        // Negative offsets become zero and offsets past the end are capped at the track length; 30
        // s on a 20 s track starts at 20 s.
        var configuredStart = TimeSpan.FromSeconds(Math.Max(0, autoQueueSeconds));
        return configuredStart <= totalTime ? configuredStart : totalTime;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_isDisposed, this);
}
