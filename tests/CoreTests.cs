/*
 * Unit tests of the core rules: the playlist queue, duplicate requests, playback state changes,
 * media source classification, search text normalisation, file-name metadata parsing and license
 * checks. The playlist tests pass one queue value through successive static PlaylistManager calls,
 * each taking the current queue and an entry Id and giving the queue to use next, and they check
 * the order by singer name. The expected names are upper-case although the entries are built from
 * lower-case ones.
 */
using System.Text;
using Xunit;
using ZalsaTia.Professional.Core.Library;
using ZalsaTia.Professional.Core.Licensing;
using ZalsaTia.Professional.Core.Media;
using ZalsaTia.Professional.Core.Playback;
using ZalsaTia.Professional.Core.Playlist;
using ZalsaTia.Professional.Core.Search;

namespace ZalsaTia.Professional.Tests;

public sealed class PlaylistTests
{
    /// <summary>
    /// Every entry made without a file name points at the same song.
    /// </summary>
    private static PlaylistEntry Entry(string singer, string file = "song.mp3") =>
        PlaylistEntry.Create(singer, PlayableMediaSource.FromFile(file));

    private static string[] Singers(IEnumerable<PlaylistEntry> entries) => entries.Select(entry => entry.SingerName).ToArray();

    [Fact]
    public void AddGoesBeforeTheFirstSungEntryAndMarkPlayedMovesToTheEnd()
    {
        var queue = PlaylistManager.Add([], Entry("a"));
        queue = PlaylistManager.Add(queue, Entry("b"));
        // Trace: a, then b gives [A, B]; marking A played moves it to the end, giving [B, A].
        queue = PlaylistManager.MarkPlayed(queue, queue[0].Id);
        Assert.Equal(["B", "A"], Singers(queue));
        Assert.True(queue[1].HasBeenPlayed);

        // The new entry goes in before the first sung entry, A, not after it, giving [B, C, A].
        queue = PlaylistManager.Add(queue, Entry("c"));
        Assert.Equal(["B", "C", "A"], Singers(queue));
    }

    [Fact]
    public void MoveStopsAtTheEndsAndRemoveDropsEntries()
    {
        var queue = PlaylistManager.Add(PlaylistManager.Add(PlaylistManager.Add([], Entry("a")), Entry("b")), Entry("c"));

        // Moving the first entry up or the last entry down leaves the order as it was.
        Assert.Equal(["A", "B", "C"], Singers(PlaylistManager.MoveUp(queue, queue[0].Id)));
        Assert.Equal(["A", "B", "C"], Singers(PlaylistManager.MoveDown(queue, queue[2].Id)));
        Assert.Equal(["B", "A", "C"], Singers(PlaylistManager.MoveUp(queue, queue[1].Id)));
        Assert.Equal(["A", "C", "B"], Singers(PlaylistManager.MoveDown(queue, queue[1].Id)));
        Assert.Equal(["A", "C"], Singers(PlaylistManager.Remove(queue, queue[1].Id)));

        // queue[1] is B; marking it played moves it to the end, giving [A, C, B], and
        // RemoveCompleted then drops it.
        var sung = PlaylistManager.MarkPlayed(queue, queue[1].Id);
        Assert.Equal(["A", "C"], Singers(PlaylistManager.RemoveCompleted(sung)));
    }

    [Fact]
    public void OnlyAnUnsungEntryOfTheSameSongIsADuplicate()
    {
        var queue = PlaylistManager.Add([], Entry("a", "Songs/Hit.mp3"));
        // This path differs in case and takes a "songs/../" detour, yet the test counts it as the
        // same song as the queued one.
        var request = Entry("b", "songs/../Songs/HIT.mp3");

        Assert.True(DuplicatePlaylistPolicy.ContainsDuplicate(queue, request));
        // Once the queued copy has been sung, the same request no longer counts as a duplicate.
        Assert.False(DuplicatePlaylistPolicy.ContainsDuplicate(PlaylistManager.MarkPlayed(queue, queue[0].Id), request));
    }

    [Fact]
    public void StateMachineAllowsListedMovesAndRefusesOthers()
    {
        var machine = new PlaybackStateMachine();
        machine.TransitionTo(PlaybackState.Queued);
        machine.TransitionTo(PlaybackState.PlayingKaraoke);

        Assert.False(machine.CanTransitionTo(PlaybackState.Idle));
        // The refused move throws, and the next assertion shows that the state stays
        // PlayingKaraoke afterwards.
        Assert.Throws<InvalidOperationException>(() => machine.TransitionTo(PlaybackState.Idle));
        Assert.Equal(PlaybackState.PlayingKaraoke, machine.CurrentState);
    }
}

public sealed class MediaAndSearchTests
{
    [Fact]
    public void UpperCaseZipIsAnArchiveWithZipCapabilitiesLabelledByItsLibraryFolder()
    {
        // The upper-case extension still gives the zip kind. The label is the last folder name of
        // the library root, even with a trailing slash, and the display name is the file name
        // without its extension.
        var source = PlayableMediaSource.FromFile("/songs/Pop/Abba - Waterloo.ZIP", "/songs/Pop/");

        Assert.Equal(MediaSourceKind.KaraokeZip, source.Kind);
        Assert.Equal(CapabilityPolicy.ForFileExtension("zip"), source.Capabilities);
        Assert.True(source.Capabilities.SupportsAutoCue);
        Assert.Equal("Pop", source.SourceLabel);
        Assert.Equal("Abba - Waterloo", source.DisplayName);

        // Without a library root the label is "File", and an mp4 gets no key change.
        var plain = PlayableMediaSource.FromFile("clip.mp4");
        Assert.Equal(MediaSourceKind.LocalFile, plain.Kind);
        Assert.Equal("File", plain.SourceLabel);
        Assert.False(plain.Capabilities.SupportsKeyChange);
    }

    [Fact]
    public void NormalizerDropsAccentsAndPunctuation()
    {
        // The apostrophe turns into a space ("DON T") and the "!" is dropped. The accent leaves
        // "é" as "E", the surrounding spaces are trimmed, and the text is upper-cased.
        Assert.Equal("DON T STOP CAFE", SearchTextNormalizer.Normalize("  Don't stop! Café"));
        // Input of only punctuation and spaces yields no tokens.
        Assert.Empty(SearchTextNormalizer.Tokenize(" ?! "));
    }

    [Theory]
    [InlineData("Queen - We Will - Rock You", LibraryNamingConvention.ArtistTitle, "Queen", "We Will - Rock You")]
    [InlineData("Bohemian Rhapsody - Queen - Mercury", LibraryNamingConvention.TitleArtist, "Queen - Mercury", "Bohemian Rhapsody")]
    [InlineData("SC101 - Queen - We Will - Rock You", LibraryNamingConvention.SongIdArtistTitle, "Queen", "We Will - Rock You")]
    [InlineData("SC101 - Bohemian Rhapsody - Queen", LibraryNamingConvention.SongIdTitleArtist, "Queen", "Bohemian Rhapsody")]
    [InlineData("Queen - Innuendo", LibraryNamingConvention.SongIdTitleArtist, "Queen", "Innuendo")]
    [InlineData("Innuendo", LibraryNamingConvention.TitleArtist, "", "Innuendo")]
    public void ParserReadsEachConventionAndFallsBack(string name, LibraryNamingConvention convention, string artist, string title)
    {
        // Each case splits the name at its first " - ", and the part after it keeps any later
        // separators. The song-id conventions drop the leading id. "Queen - Innuendo" has no id,
        // so the parser reads it as artist then title, and a name with no separator gives an empty
        // artist with the whole name as the title.
        Assert.Equal(new TrackMetadata(artist, title), TrackMetadataParser.Parse(name, convention));
    }
}

public sealed class LicensingTests
{
    [Fact]
    public void HmacSha3MatchesThePublishedVector()
    {
        // NIST example: key 00..1F, message "Sample message for keylen<blocklen".
        var key = Enumerable.Range(0, 32).Select(value => (byte)value).ToArray();
        var mac = PortableSha3.Hmac256(key, Encoding.ASCII.GetBytes("Sample message for keylen<blocklen"));

        // The expected value is in upper-case hex, the form that Convert.ToHexString gives.
        Assert.Equal("4FE8E202C4F058E8DDDC23D8C34E467343E23555E24FC2F025D598F558F67205", Convert.ToHexString(mac));
    }

    [Theory]
    [InlineData("")]
    [InlineData(" abcd-efgh-ijkl-mnop ")]
    public void EveryKeyIsRefused(string key)
    {
        // Both the empty key and one that looks well-formed get the same refusal and the same
        // message.
        var result = LicenseKeyCodec.Validate(key);

        Assert.False(result.IsValid);
        Assert.Equal("The license key is not valid.", result.Message);
        // Normalising only trims and upper-cases here: " abcd-efgh-ijkl-mnop " becomes
        // "ABCD-EFGH-IJKL-MNOP".
        Assert.Equal(key.Trim().ToUpperInvariant(), LicenseKeyCodec.NormalizeLicenseKey(key));
    }
}
