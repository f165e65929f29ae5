namespace ZalsaTia.Professional.Core.Library;

public sealed record TrackMetadata(string Artist, string Title);

public static class TrackMetadataParser
{
    /// <summary>
    /// Splits the name on " - " and reads the parts in the folder's order. A name with too few
    /// parts for its convention is read as artist-title, and a name with one part becomes the title
    /// with an empty artist. Never returns null.
    /// </summary>
    public static TrackMetadata Parse(string fileNameWithoutExtension, LibraryNamingConvention namingConvention)
    {
        var parts = fileNameWithoutExtension.Split(" - ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        switch (namingConvention)
        {
            // "Bohemian Rhapsody - Queen" gives artist "Queen"; further parts join the artist.
            case LibraryNamingConvention.TitleArtist when parts.Length >= 2:
                return new TrackMetadata(string.Join(" - ", parts.Skip(1)), parts[0]);

            // The song ID is dropped: "SC101 - Queen - We Will - Rock You" gives title "We Will - Rock You".
            case LibraryNamingConvention.SongIdArtistTitle when parts.Length >= 3:
                return new TrackMetadata(parts[1], string.Join(" - ", parts.Skip(2)));

            case LibraryNamingConvention.SongIdTitleArtist when parts.Length >= 3:
                return new TrackMetadata(string.Join(" - ", parts.Skip(2)), parts[1]);
        }

        return parts.Length >= 2
            ? new TrackMetadata(parts[0], string.Join(" - ", parts.Skip(1)))
            : new TrackMetadata(string.Empty, fileNameWithoutExtension);
    }
}
