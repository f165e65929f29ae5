// Stand-in for the SoundTouch processor of SoundTouch.Net, which no reachable registry serves.
// A small real tempo and pitch change: linear resampling for pitch, then an overlap-add time
// stretch that restores the length and applies the tempo.
namespace SoundTouch;

public sealed class SoundTouchProcessor
{
    private readonly int _channels;
    private readonly int _frameLength;
    private readonly float[] _window;
    private readonly float[] _accumulator;
    private readonly float[] _lastInputFrame;
    private readonly List<float> _stretchInput = new();
    private readonly List<float> _output = new();
    private double _resamplePosition;
    private double _analysisPosition;

    public SoundTouchProcessor(int sampleRate, int channels)
    {
        _channels = Math.Max(1, channels);
        // 40 ms frames with a periodic Hann window: at half-frame hops the windows sum to one.
        _frameLength = Math.Max(2, sampleRate / 25 / 2 * 2);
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
    /// </summary>
    private void Stretch()
    {
        var synthesisHop = _frameLength / 2;
        var analysisHop = synthesisHop * Tempo / PitchRatio;
        var availableFrames = _stretchInput.Count / _channels;

        while ((int)_analysisPosition + _frameLength <= availableFrames)
        {
            var start = (int)_analysisPosition * _channels;
            for (var i = 0; i < _accumulator.Length; i++)
            {
                _accumulator[i] += _stretchInput[start + i] * _window[i / _channels];
            }

            var hopSamples = synthesisHop * _channels;
            _output.AddRange(_accumulator.AsSpan(0, hopSamples));
            Array.Copy(_accumulator, hopSamples, _accumulator, 0, _accumulator.Length - hopSamples);
            Array.Clear(_accumulator, _accumulator.Length - hopSamples, hopSamples);
            _analysisPosition += analysisHop;
        }

        var consumedFrames = Math.Min((int)_analysisPosition, availableFrames);
        _stretchInput.RemoveRange(0, consumedFrames * _channels);
        _analysisPosition -= consumedFrames;
    }
}
