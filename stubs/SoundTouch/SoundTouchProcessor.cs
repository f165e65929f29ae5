// Stand-in for the SoundTouch processor of SoundTouch.Net, which no reachable registry serves.
// A small real tempo and pitch change: linear resampling for pitch, then a waveform-similarity
// overlap-add time stretch that restores the length and applies the tempo.
using System.Runtime.InteropServices;

namespace SoundTouch;

public sealed class SoundTouchProcessor
{
    private readonly int _channels;
    private readonly int _frameLength;
    private readonly int _seekRadius;
    private readonly float[] _window;
    private readonly float[] _accumulator;
    private readonly float[] _lastInputFrame;
    private readonly List<float> _stretchInput = new();
    private readonly List<float> _output = new();
    private double _resamplePosition;
    private double _analysisPosition;
    // Input frame that follows the previous frame's first half; -1 until a frame was added.
    private int _naturalPosition = -1;

    public SoundTouchProcessor(int sampleRate, int channels)
    {
        _channels = Math.Max(1, channels);
        // 40 ms frames with a periodic Hann window: at half-frame hops the windows sum to one.
        _frameLength = Math.Max(2, sampleRate / 25 / 2 * 2);
        // 12.5 ms either way spans a whole period of tones down to 40 Hz.
        _seekRadius = sampleRate / 80;
        _window = new float[_frameLength];
        for (var i = 0; i < _frameLength; i++)
        {
            _window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / _frameLength));
        }

        _accumulator = new float[_frameLength * _channels];
        _lastInputFrame = new float[_channels];
    }

    /// <summary>Speed factor: 1.2 plays 20 % faster.</summary>
    public double Tempo { get; set; } = 1.0;

    public double PitchSemiTones { get; set; }

    public int AvailableFrames => _output.Count / _channels;

    /// <summary>Takes interleaved samples; a trailing partial frame is ignored.</summary>
    public void PutSamples(ReadOnlySpan<float> samples)
    {
        Resample(samples);
        Stretch();
    }

    /// <summary>Moves up to destination.Length / channels frames out and returns how many.</summary>
    public int ReceiveSamples(Span<float> destination)
    {
        var frames = Math.Min(AvailableFrames, destination.Length / _channels);
        var count = frames * _channels;
        for (var i = 0; i < count; i++)
        {
            destination[i] = _output[i];
        }

        _output.RemoveRange(0, count);
        return frames;
    }

    /// <summary>Drops everything buffered, for a new position or tempo.</summary>
    public void Clear()
    {
        _stretchInput.Clear();
        _output.Clear();
        Array.Clear(_accumulator);
        Array.Clear(_lastInputFrame);
        _resamplePosition = 0;
        _analysisPosition = 0;
        _naturalPosition = -1;
    }

    private double PitchRatio => Math.Pow(2, PitchSemiTones / 12.0);

    /// <summary>
    /// Reading the input faster by the pitch ratio raises the pitch and shortens it by the same
    /// ratio; frame 0 is the last frame of the previous call, so interpolation spans calls.
    /// </summary>
    private void Resample(ReadOnlySpan<float> samples)
    {
        var inputFrames = samples.Length / _channels;
        if (inputFrames == 0)
        {
            return;
        }

        var step = PitchRatio;
        var last = _lastInputFrame;
        var channels = _channels;
        static float Sample(ReadOnlySpan<float> samples, float[] last, int channels, int frame, int channel) =>
            frame == 0 ? last[channel] : samples[(frame - 1) * channels + channel];

        while (_resamplePosition < inputFrames)
        {
            var frame = (int)_resamplePosition;
            var fraction = (float)(_resamplePosition - frame);
            for (var channel = 0; channel < _channels; channel++)
            {
                var from = Sample(samples, last, channels, frame, channel);
                _stretchInput.Add(from + (Sample(samples, last, channels, frame + 1, channel) - from) * fraction);
            }

            _resamplePosition += step;
        }

        _resamplePosition -= inputFrames;
        samples.Slice((inputFrames - 1) * _channels, _channels).CopyTo(_lastInputFrame);
    }

    /// <summary>
    /// Windowed frames are added every half frame of output but taken every half frame times
    /// tempo / pitch ratio of input, so the output runs at the tempo with the resampled pitch.
    /// Each frame is moved by up to the seek radius to where it best continues the previous one
    /// (waveform-similarity overlap-add), so the waves add in phase and the pitch stays.
    /// </summary>
    private void Stretch()
    {
        var synthesisHop = _frameLength / 2;
        var analysisHop = synthesisHop * Tempo / PitchRatio;
        var input = CollectionsMarshal.AsSpan(_stretchInput);
        var availableFrames = input.Length / _channels;

        while (Math.Max((int)_analysisPosition + _seekRadius, _naturalPosition) + _frameLength <= availableFrames)
        {
            var frameStart = FindBestFrameStart(input, (int)_analysisPosition);
            var start = frameStart * _channels;
            for (var i = 0; i < _accumulator.Length; i++)
            {
                _accumulator[i] += input[start + i] * _window[i / _channels];
            }

            var hopSamples = synthesisHop * _channels;
            _output.AddRange(_accumulator.AsSpan(0, hopSamples));
            Array.Copy(_accumulator, hopSamples, _accumulator, 0, _accumulator.Length - hopSamples);
            Array.Clear(_accumulator, _accumulator.Length - hopSamples, hopSamples);
            _naturalPosition = frameStart + synthesisHop;
            _analysisPosition += analysisHop;
        }

        var consumedFrames = Math.Clamp(Math.Min((int)_analysisPosition - _seekRadius, _naturalPosition), 0, availableFrames);
        _stretchInput.RemoveRange(0, consumedFrames * _channels);
        _analysisPosition -= consumedFrames;
        _naturalPosition -= consumedFrames;
    }

    /// <summary>
    /// The start within the seek radius of the nominal one whose first half, the part that
    /// overlaps the previous frame's tail, correlates best (normalised) with the input that
    /// naturally follows the previous frame. The first frame after a Clear has nothing to match.
    /// </summary>
    private int FindBestFrameStart(ReadOnlySpan<float> input, int nominalStart)
    {
        if (_naturalPosition < 0)
        {
            return nominalStart;
        }

        var overlapSamples = _frameLength / 2 * _channels;
        var natural = input.Slice(_naturalPosition * _channels, overlapSamples);
        var bestStart = nominalStart;
        var bestScore = double.NegativeInfinity;
        for (var candidate = Math.Max(0, nominalStart - _seekRadius); candidate <= nominalStart + _seekRadius; candidate++)
        {
            var frame = input.Slice(candidate * _channels, overlapSamples);
            float correlation = 0, energy = 1e-9f;
            for (var i = 0; i < overlapSamples; i++)
            {
                correlation += frame[i] * natural[i];
                energy += frame[i] * frame[i];
            }

            var score = correlation / Math.Sqrt(energy);
            if (score > bestScore)
            {
                bestScore = score;
                bestStart = candidate;
            }
        }

        return bestStart;
    }
}
