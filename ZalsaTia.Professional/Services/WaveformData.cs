using System.IO;
using NAudio.Wave;

namespace ZalsaTia.Professional.Services;

/// <summary>
/// The outline of a track for a waveform panel: the loudest sample of each of a fixed number of
/// equal time slices (0..1, all channels together).
/// </summary>
public sealed class WaveformData
{
    private WaveformData(IReadOnlyList<float> peaks)
    {
        Peaks = peaks;
    }

    public static WaveformData Empty { get; } = new([]);

    public IReadOnlyList<float> Peaks { get; }

    /// <summary>
    /// Decodes the file on a worker thread. A karaoke zip is read through its MP3; other files go
    /// straight to AudioFileReader. Decoding errors reach the caller.
    /// </summary>
    public static Task<WaveformData> LoadAsync(string filePath, int bucketCount) =>
        Task.Run(() =>
        {
            if (Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // The reader is disposed before the archive, whose folder is deleted then.
                using var archive = KaraokeArchiveExtractor.Extract(filePath);
                using var archiveReader = new AudioFileReader(archive.Mp3Path);
                return FromSamples(archiveReader, bucketCount);
            }

            using var reader = new AudioFileReader(filePath);
            return FromSamples(reader, bucketCount);
        });

    /// <summary>
    /// Reads the provider to its end. Peaks are first kept per 10 ms, because the length is known
    /// only at the end, and then folded into bucketCount slices.
    /// </summary>
    public static WaveformData FromSamples(ISampleProvider samples, int bucketCount)
    {
        var format = samples.WaveFormat;
        var blockLength = Math.Max(1, format.SampleRate / 100) * format.Channels;
        var buffer = new float[blockLength];
        var blockPeaks = new List<float>();
        int read;
        while ((read = samples.Read(buffer, 0, blockLength)) > 0)
        {
            var peak = 0f;
            for (var i = 0; i < read; i++)
            {
                peak = Math.Max(peak, Math.Abs(buffer[i]));
            }

            blockPeaks.Add(Math.Min(1f, peak));
        }

        if (blockPeaks.Count == 0 || bucketCount <= 0)
        {
            return Empty;
        }

        // Each slice takes the loudest of its blocks; a track shorter than the slices repeats a
        // block rather than leaving gaps.
        var peaks = new float[bucketCount];
        for (var bucket = 0; bucket < bucketCount; bucket++)
        {
            var first = (int)((long)bucket * blockPeaks.Count / bucketCount);
            var end = Math.Max(first + 1, (int)((long)(bucket + 1) * blockPeaks.Count / bucketCount));
            peaks[bucket] = blockPeaks.GetRange(first, end - first).Max();
        }

        return new WaveformData(peaks);
    }
}
