/*
 * Converts bytes written to audio output back into a position in the source track while tempo is
 * changed. Reanchor records a source position, an output byte count and a rate, and
 * GetSourcePosition adds elapsed output time scaled by that rate. For example, an anchor at 10 s
 * and 0 bytes with +20% tempo at 176400 bytes/s, read at 352800 bytes, gives 2 s × 1.2 + 10 s =
 * 12.4 s. The result is clamped to the range from zero to Duration.
 */
using System;

namespace ZalsaTia.Professional.Services;

public sealed class CdgPlaybackClock
{
    private TimeSpan _sourceAnchor;
    private long _outputAnchorBytes;
    private double _sourceRate = 1.0;

    public CdgPlaybackClock(TimeSpan duration)
    {
        Duration = duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
    }

    public TimeSpan Duration { get; }

    public void Reanchor(TimeSpan sourcePosition, long outputPositionBytes, int tempoChangePercent)
    {
        _sourceAnchor = Clamp(sourcePosition);
        _outputAnchorBytes = Math.Max(0, outputPositionBytes);
        // The rate has a floor of 0.01, so a tempo change of -100% or lower gives 0.01 instead of
        // zero or a negative rate.
        _sourceRate = Math.Max(0.01, 1.0 + tempoChangePercent / 100.0);
    }

    public TimeSpan GetSourcePosition(long outputPositionBytes, int outputBytesPerSecond)
    {
        if (outputBytesPerSecond <= 0)
        {
            return _sourceAnchor;
        }

        var outputElapsedSeconds = Math.Max(0, outputPositionBytes - _outputAnchorBytes) / (double)outputBytesPerSecond;
        return Clamp(_sourceAnchor + TimeSpan.FromSeconds(outputElapsedSeconds * _sourceRate));
    }

    private TimeSpan Clamp(TimeSpan position)
    {
        if (position < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return position > Duration ? Duration : position;
    }
}
