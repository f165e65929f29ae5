/*
 * Tests the karaoke media helpers on files built in a temporary folder. It covers renaming by
 * naming convention, resolving a path to a playable pair or archive, the playback clock, the peak
 * meter and waveform slicing. Zip fixtures store each entry's own name as its content, and two
 * small fakes feed samples and progress reports to the code under test.
 */
using System.IO.Compression;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional.Tests;

public sealed class MediaFileTests : IDisposable
{
    private readonly string _folder = TestAppData.CreateFolder();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string CreateFile(string relativePath) => TestAppData.CreateFile(_folder, relativePath);

    private string CreateKaraokeZip(string relativePath, params string[] entryNames)
    {
        var path = Path.Combine(_folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The archive is disposed when the method returns, which writes the zip to disk before its
        // path is handed back.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in entryNames)
        {
            // Each entry's stream is closed before the next entry is made, because a zip being
            // created allows only one open entry stream at a time.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(name);
        }

        return path;
    }

    [Fact]
    public void RenamerDetectsPreviewsAndRenamesZipsWithTheirPairAndVideos()
    {
        var zip = CreateKaraokeZip("In/SC101 - Queen - Innuendo.zip", "disc/old.mp3", "disc/OLD.cdg");
        CreateFile("In/Sub/SC102 - ABBA - Waterloo.mp4");
        CreateFile("In/Unreadable.mp4");
        CreateFile("In/Innuendo - Queen - KB.mp4");
        var names = new List<string> { "SC101 - Queen - Innuendo", "SC102 - ABBA - Waterloo", "Unreadable" };
        var delimiter = KaraokeZipRenameService.DetectDelimiter(names);
        Assert.Equal(" - ", delimiter);
        Assert.Equal(LibraryNamingConvention.SongIdArtistTitle, KaraokeZipRenameService.DetectSourceFormat(names, delimiter));
        Assert.Equal("custom", KaraokeZipRenameService.DetectSourceFormat(["One", "Two"], delimiter));

        var service = new KaraokeZipRenameService();
        // Files in subfolders are previewed too. With these arguments the zip's target puts title
        // before artist and adds KB as a last part, and a name without delimiters cannot be
        // renamed.
        var preview = service.BuildPreview(Path.Combine(_folder, "In"), LibraryNamingConvention.SongIdArtistTitle, LibraryNamingConvention.TitleArtist, delimiter, true, "KB", null, 1, 2)
            .ToDictionary(item => item.OriginalName);
        Assert.Equal("Innuendo - Queen - KB.zip", preview["SC101 - Queen - Innuendo.zip"].ProposedName);
        Assert.True(preview["SC101 - Queen - Innuendo.zip"].CanRename);
        Assert.False(preview["Unreadable.mp4"].CanRename);
        var video = preview["SC102 - ABBA - Waterloo.mp4"];
        Assert.True(video.CanRename);

        // A grid edit: the target name is worked out again from the item's own fields.
        video.Artist = "Abba";
        // The edited artist is kept, and the target is rebuilt in the song id, artist, title
        // layout with no extra part.
        service.RecalculatePreviewItem(video, LibraryNamingConvention.SongIdArtistTitle, false, string.Empty);
        Assert.Equal("SC102 - Abba - Waterloo.mp4", video.ProposedName);

        preview["SC101 - Queen - Innuendo.zip"].ProposedName = "Queen - Innuendo.zip";
        // A name that another file has is skipped at the rename.
        var taken = preview["Innuendo - Queen - KB.mp4"];
        // This target is the name of a file already in the folder, so its rename fails while the
        // other two go ahead.
        taken.ProposedName = "Unreadable.mp4";
        var progress = new List<KaraokeZipRenameService.FileRenameProgress>();
        var results = service.ApplyRename(
            [preview["SC101 - Queen - Innuendo.zip"], video, taken],
            new SynchronousProgress<KaraokeZipRenameService.FileRenameProgress>(progress.Add));

        Assert.Equal([true, true, false], results.Select(result => result.Success));
        // Progress counts every processed item, including the failed one.
        Assert.Equal([1, 2, 3], progress.Select(report => report.ProcessedItems));
        Assert.True(File.Exists(Path.Combine(_folder, "In/Sub/SC102 - Abba - Waterloo.mp4")));
        using (var archive = ZipFile.OpenRead(Path.Combine(_folder, "In/Queen - Innuendo.zip")))
        {
            // The entries inside the archive take the new name but keep their folder and
            // extension.
            Assert.Equal(["disc/Queen - Innuendo.mp3", "disc/Queen - Innuendo.cdg"], archive.Entries.Select(entry => entry.FullName).Order().Reverse());
        }

        KaraokeZipRenameService.WriteSkippedItemsLog(Path.Combine(_folder, "In"), results);
        Assert.Contains("Innuendo - Queen - KB.mp4", File.ReadAllText(Path.Combine(_folder, "In/rename-skipped.log")));
        Assert.False(File.Exists(zip));
    }

    [Fact]
    public void KaraokeFilesResolveToPairsZipsOrErrors()
    {
        var mp3 = CreateFile("Songs/Queen - Innuendo.mp3");
        var cdg = CreateFile("Songs/Queen - Innuendo.cdg");
        var pair = PlayableMedia.FromPath(cdg);
        // Opening the cdg resolves to the pair, with the mp3 as the source and the cdg as the
        // graphics path.
        Assert.Equal((MediaKind.KaraokeFilePair, mp3, cdg), (pair.Kind, pair.SourcePath, pair.KaraokeGraphicsPath));
        Assert.Equal(MediaKind.Audio, PlayableMedia.FromPath(CreateFile("Songs/Alone.mp3")).Kind);
        // A cdg with no mp3 beside it is refused as bad data; a missing file and an unknown
        // extension throw their own exceptions.
        Assert.Throws<InvalidDataException>(() => PlayableMedia.FromPath(CreateFile("Songs/Lonely.cdg")));
        Assert.Throws<FileNotFoundException>(() => PlayableMedia.FromPath(Path.Combine(_folder, "missing.zip")));
        Assert.Throws<NotSupportedException>(() => PlayableMedia.FromPath(CreateFile("Songs/notes.txt")));

        var zip = CreateKaraokeZip("Songs/ABBA - Waterloo.zip", "readme.txt", "b.mp3", "a.mp3", "A.cdg");
        Assert.Equal(MediaKind.KaraokeZip, PlayableMedia.FromPath(zip).Kind);
        string workingDirectory;
        // The expected result picks a.mp3, the mp3 whose base name matches the cdg apart from
        // case, and uses that name as the title.
        using (var archive = KaraokeArchiveExtractor.Extract(zip))
        {
            workingDirectory = archive.WorkingDirectory;
            Assert.Equal(("a", "a.mp3", "A.cdg"), (archive.Title, Path.GetFileName(archive.Mp3Path), Path.GetFileName(archive.CdgPath)));
        }

        // Disposing the extracted archive deletes its working folder.
        Assert.False(Directory.Exists(workingDirectory));
        Assert.Throws<InvalidDataException>(() => KaraokeArchiveExtractor.Extract(CreateKaraokeZip("Songs/Broken.zip", "a.mp3", "b.cdg")));
    }

    [Fact]
    public void PlaybackClockScalesOutputBytesByTempoAndStaysInTheTrack()
    {
        var clock = new CdgPlaybackClock(TimeSpan.FromSeconds(60));
        // The expectations fit this reading. From the anchor at 10 s and 1000 bytes, 176400 more
        // bytes with 176400 as the second argument is one second of output, and the value 20 reads
        // that as 1.2 s of source, giving 11.2 s. Positions before the anchor, or a zero second
        // argument, give the anchor. A far position is held at the 60 s length.
        clock.Reanchor(TimeSpan.FromSeconds(10), 1000, 20);

        Assert.Equal(TimeSpan.FromSeconds(11.2), clock.GetSourcePosition(1000 + 176400, 176400));
        Assert.Equal(TimeSpan.FromSeconds(10), clock.GetSourcePosition(0, 176400));
        Assert.Equal(TimeSpan.FromSeconds(10), clock.GetSourcePosition(999_999, 0));
        Assert.Equal(TimeSpan.FromSeconds(60), clock.GetSourcePosition(100 * 176400, 176400));
    }

    [Fact]
    public void PeakMeterKeepsEachChannelsPeakUntilRead()
    {
        var floats = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        var samples = new[] { 0.25f, -0.5f, -0.75f, 0.1f, 1.5f, 0f };
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        // 16 bytes is four floats, or two stereo frames: the left samples are 0.25 and -0.75 and
        // the right are -0.5 and 0.1, so the peaks by magnitude are 0.75 and 0.5.
        floats.AddSamples(bytes, 0, 16);
        var meter = new PeakMeterWaveProvider(floats);

        meter.Read(new byte[16], 0, 16);
        Assert.Equal(new StereoPeakLevel(0.75, 0.5), meter.GetAndResetPeakLevel());
        // Reading the peak resets it, so a second read with no audio in between is silent.
        Assert.Equal(StereoPeakLevel.Silent, meter.GetAndResetPeakLevel());

        floats.AddSamples(bytes, 16, 8);
        meter.Read(new byte[8], 0, 8);
        // The last frame has 1.5 on the left, which the expected value shows clamped to 1.
        Assert.Equal(new StereoPeakLevel(1, 0), meter.GetAndResetPeakLevel());

        var pcm = new BufferedWaveProvider(new WaveFormat(8000, 16, 1));
        pcm.AddSamples(BitConverter.GetBytes((short)-16384), 0, 2);
        var monoMeter = new PeakMeterWaveProvider(pcm);
        monoMeter.Read(new byte[2], 0, 2);
        // A 16-bit mono sample of -16384 is half of full scale, and the single channel is reported
        // on both sides.
        Assert.Equal(new StereoPeakLevel(0.5, 0.5), monoMeter.GetAndResetPeakLevel());
    }

    [Fact]
    public async Task WaveformHasItsSlicesFromSamplesOrAFile()
    {
        var format = WaveFormat.CreateIeeeFloatWaveFormat(8000, 1);
        var samples = new float[16000];
        Array.Fill(samples, 0.5f, 8000, 8000);
        var waveform = WaveformData.FromSamples(new RawSamples(format, samples), 4);
        // Two seconds of samples, the first silent and the second at 0.5, split into four slices
        // give two silent peaks and two at 0.5.
        Assert.Equal([0f, 0f, 0.5f, 0.5f], waveform.Peaks);

        var wav = Path.Combine(_folder, "tone.wav");
        WaveFileWriter.CreateWaveFile16(wav, new RawSamples(format, samples));
        var fromFile = await WaveformData.LoadAsync(wav, 2);
        // Writing the samples as 16-bit audio rounds them, so the result from the file is compared
        // within 0.01.
        Assert.Equal(0.5f, fromFile.Peaks[1], 0.01f);
        Assert.Same(WaveformData.Empty, WaveformData.FromSamples(new RawSamples(format, []), 4));
    }

    private sealed class RawSamples(WaveFormat format, float[] samples) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat => format;

        public int Read(float[] buffer, int offset, int count)
        {
            // Returns fewer samples than requested at the end, and 0 once all are read, which ends
            // the stream for the reader.
            var read = Math.Min(count, samples.Length - _position);
            Array.Copy(samples, _position, buffer, offset, read);
            _position += read;
            return read;
        }
    }

    /// <summary>Reports at once, on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
