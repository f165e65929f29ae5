/*
 * Passes audio from an NAudio provider through unchanged while recording the loudest absolute
 * sample for the left and right channels. Peaks accumulate under a lock until GetAndResetPeakLevel
 * returns and zeroes them, so a meter sees the maximum reached since its last poll, even when
 * audio reads and polls run on different threads. Only 32-bit float and 16-bit PCM are measured;
 * other formats play but are not metered. Mono feeds both channels, and channels beyond the second
 * are ignored.
 */
using System;
using NAudio.Wave;

namespace ZalsaTia.Professional.Services
{
    public sealed class PeakMeterWaveProvider : IWaveProvider
    {
        private readonly IWaveProvider _source;
        private readonly object _syncRoot = new();
        private double _leftPeak;
        private double _rightPeak;

        public PeakMeterWaveProvider(IWaveProvider source)
        {
            _source = source;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(byte[] buffer, int offset, int count)
        {
            // Only bytesRead is measured, not count, so bytes the source did not fill never affect
            // the peaks.
            var bytesRead = _source.Read(buffer, offset, count);
            Measure(buffer, offset, bytesRead);
            return bytesRead;
        }

        public StereoPeakLevel GetAndResetPeakLevel()
        {
            lock (_syncRoot)
            {
                var level = new StereoPeakLevel(_leftPeak, _rightPeak);
                _leftPeak = 0;
                _rightPeak = 0;
                return level;
            }
        }

        private void Measure(byte[] buffer, int offset, int bytesRead)
        {
            if (bytesRead <= 0)
            {
                return;
            }

            // Max(1, …) keeps the modulo operations below from dividing by zero.
            var channels = Math.Max(1, WaveFormat.Channels);
            var leftPeak = 0d;
            var rightPeak = 0d;

            if (WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat && WaveFormat.BitsPerSample == 32)
            {
                MeasureFloat32(buffer, offset, bytesRead, channels, ref leftPeak, ref rightPeak);
            }
            else if (WaveFormat.Encoding == WaveFormatEncoding.Pcm && WaveFormat.BitsPerSample == 16)
            {
                MeasurePcm16(buffer, offset, bytesRead, channels, ref leftPeak, ref rightPeak);
            }
            else
            {
                return;
            }

            // Peaks for the block are found without the lock and merged under it. Each is clamped
            // to 0–1, so a float sample of 1.4 records as 1.
            lock (_syncRoot)
            {
                _leftPeak = Math.Max(_leftPeak, Math.Clamp(leftPeak, 0, 1));
                _rightPeak = Math.Max(_rightPeak, Math.Clamp(rightPeak, 0, 1));
            }
        }

        private static void MeasureFloat32(
            byte[] buffer,
            int offset,
            int bytesRead,
            int channels,
            ref double leftPeak,
            ref double rightPeak)
        {
            // Integer division drops a trailing partial sample; 10 bytes give 2 floats.
            var sampleCount = bytesRead / sizeof(float);
            for (var index = 0; index < sampleCount; index++)
            {
                var value = Math.Abs(BitConverter.ToSingle(buffer, offset + index * sizeof(float)));
                // Samples are interleaved, so in stereo index 0 is left, 1 right, 2 left, and so
                // on; with six channels, indexes 2–5 of each frame are skipped.
                if (channels == 1 || index % channels == 0)
                {
                    leftPeak = Math.Max(leftPeak, value);
                    if (channels == 1)
                    {
                        rightPeak = Math.Max(rightPeak, value);
                    }
                }
                else if (index % channels == 1)
                {
                    rightPeak = Math.Max(rightPeak, value);
                }
            }
        }

        private static void MeasurePcm16(
            byte[] buffer,
            int offset,
            int bytesRead,
            int channels,
            ref double leftPeak,
            ref double rightPeak)
        {
            var sampleCount = bytesRead / sizeof(short);
            for (var index = 0; index < sampleCount; index++)
            {
                // Dividing by 32768 maps -32768 to exactly 1.0 and 32767 to just under 1.0.
                var value = Math.Abs(BitConverter.ToInt16(buffer, offset + index * sizeof(short)) / 32768d);
                if (channels == 1 || index % channels == 0)
                {
                    leftPeak = Math.Max(leftPeak, value);
                    if (channels == 1)
                    {
                        rightPeak = Math.Max(rightPeak, value);
                    }
                }
                else if (index % channels == 1)
                {
                    rightPeak = Math.Max(rightPeak, value);
                }
            }
        }
    }
}
