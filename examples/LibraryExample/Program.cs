// Library example: scan a song folder into the catalog, search it, queue and save the first two
// hits, and render one CD+G frame to a PPM image.
// Usage: LibraryExample <song folder> <search text> <file.cdg> <seconds>
using System.Globalization;
using Karaoke.Cdg;
using ZalsaTia.Professional.Core.Library;
using ZalsaTia.Professional.Core.Media;
using ZalsaTia.Professional.Core.Playlist;
using ZalsaTia.Professional.Infrastructure.Library;
using ZalsaTia.Professional.Infrastructure.Playlist;

if (args.Length != 4 || !double.TryParse(args[3], CultureInfo.InvariantCulture, out var seconds))
{
    Console.Error.WriteLine("Usage: LibraryExample <song folder> <search text> <file.cdg> <seconds>");
    return 2;
}

var (songFolder, searchText, cdgPath) = (args[0], args[1], args[2]);

// The catalog and the queue are written to the current folder.
var catalog = new SqliteLibraryCatalog("library-example.db");
var scanned = await catalog.RefreshFoldersAsync([new LibraryFolder(songFolder, LibraryNamingConvention.ArtistTitle)]);
Console.WriteLine($"Scanned {scanned} files; the catalog holds {await catalog.GetTrackCountAsync()} tracks.");

var hits = await catalog.SearchAsync(searchText);
foreach (var track in hits)
{
    Console.WriteLine($"Found: {track.Artist} - {track.Title} [{track.Extension}]");
}

IReadOnlyList<PlaylistEntry> queue = [];
foreach (var (track, index) in hits.Take(2).Select((track, index) => (track, index)))
{
    queue = PlaylistManager.Add(queue, PlaylistEntry.Create($"Singer {index + 1}", PlayableMediaSource.FromFile(track.FilePath, track.LibraryRoot)));
}

var store = new JsonPlaylistStore("playlist.json");
await store.SaveAsync(queue);
foreach (var entry in await store.LoadAsync())
{
    Console.WriteLine($"Queued: {entry.SingerName} sings {entry.Media.DisplayName} ({entry.Media.SourceLabel})");
}

var decoder = new CdgDecoder(CdgDocument.Load(cdgPath));
decoder.SeekToTime(TimeSpan.FromSeconds(seconds));
var frame = decoder.CreateVisibleFrame(CdgPixelFormat.Rgba32, useTransparentColor: false);

// PPM: a short text header, then three bytes of RGB per pixel.
using (var image = File.Create("frame.ppm"))
{
    image.Write(System.Text.Encoding.ASCII.GetBytes($"P6 {CdgConstants.VisibleWidth} {CdgConstants.VisibleHeight} 255\n"));
    for (var offset = 0; offset < frame.Length; offset += 4)
    {
        image.Write(frame, offset, 3);
    }
}

Console.WriteLine($"Rendered the CD+G frame at {decoder.CurrentTime:mm\\:ss\\.ff} of {decoder.Document.Duration:mm\\:ss} to frame.ppm.");
return 0;
