// Stand-in for SoundTouchWaveStream of SoundTouch.Net.NAudioSupport, which no reachable registry
// serves. It runs a 32-bit float stream (what AudioFileReader gives) through SoundTouchProcessor
// and keeps the source's WaveFormat.
using System.Runtime.InteropServices;
using NAudio.Wave;
using SoundTouch;

namespace SoundTouch.Net.NAudioSupport;

public sealed class SoundTouchWaveStream : WaveStream
{
    private readonly WaveStream _source;
    private readonly SoundTouchProcessor _processor;
    private readonly byte[] _sourceBuffer;
    private readonly int _bytesPerFrame;

    public SoundTouchWaveStream(WaveStream source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        if (source.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat || source.WaveFormat.BitsPerSample != 32)
        {
            throw new ArgumentException("The source must give 32-bit float samples.", nameof(source));
        }

        _processor = new SoundTouchProcessor(source.WaveFormat.SampleRate, source.WaveFormat.Channels);
        _bytesPerFrame = 4 * source.WaveFormat.Channels;
        _sourceBuffer = new byte[4096 * _bytesPerFrame];
    }

    public override WaveFormat WaveFormat => _source.WaveFormat;

    public override long Length => _source.Length;

    public override long Position
    {
        get => _source.Position;
        set
        {
            _source.Position = value;
            Flush();
        }
    }

    public double PitchSemiTones
    {
        get => _processor.PitchSemiTones;
        set => _processor.PitchSemiTones = value;
    }

    /// <summary>Tempo change in percent: +20 plays at 1.2 times the speed.</summary>
    public double TempoChange
    {
        get => (_processor.Tempo - 1.0) * 100.0;
        set => _processor.Tempo = 1.0 + value / 100.0;
    }

    /// <summary>Drops the samples processed ahead, after the source was moved.</summary>
    public override void Flush() => _processor.Clear();

    public override int Read(byte[] buffer, int offset, int count)
    {
        var wantedFrames = count / _bytesPerFrame;
        while (_processor.AvailableFrames < wantedFrames)
        {
            var read = _source.Read(_sourceBuffer, 0, _sourceBuffer.Length);
            read -= read % _bytesPerFrame;
            if (read <= 0)
            {
                break;
            }

            _processor.PutSamples(MemoryMarshal.Cast<byte, float>(_sourceBuffer.AsSpan(0, read)));
        }

        var destination = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, wantedFrames * _bytesPerFrame));
        return _processor.ReceiveSamples(destination) * _bytesPerFrame;
    }
}
