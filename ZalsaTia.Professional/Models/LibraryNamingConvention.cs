/*
 * Defines the eight filename-layout codes a library folder can use and lists them in All.
 * Normalize maps any input to one of those codes, and GetDisplayName turns a code into readable
 * text. Unknown, null or differently cased values fall back to artist-title, so a stored setting
 * always resolves to a valid layout.
 */
namespace ZalsaTia.Professional.Models;

public static class LibraryNamingConvention
{
    public const string ArtistTitle = "artist-title";
    public const string TitleArtist = "title-artist";
    public const string SongIdArtistTitle = "songid-artist-title";
    public const string SongIdTitleArtist = "songid-title-artist";
    public const string ArtistTitleTag = "artist-title-tag";
    public const string TitleArtistTag = "title-artist-tag";
    public const string SongIdArtistTitleTag = "songid-artist-title-tag";
    public const string SongIdTitleArtistTag = "songid-title-artist-tag";

    public static IReadOnlyList<string> All { get; } =
    [
        ArtistTitle,
        TitleArtist,
        SongIdArtistTitle,
        SongIdTitleArtist,
        ArtistTitleTag,
        TitleArtistTag,
        SongIdArtistTitleTag,
        SongIdTitleArtistTag
    ];

    /// <summary>
    /// Matching is exact and case-sensitive. Both "Title-Artist" and null become ArtistTitle, while
    /// "title-artist" is returned unchanged.
    /// </summary>
    public static string Normalize(string? value)
    {
        return value switch
        {
            TitleArtist => TitleArtist,
            SongIdArtistTitle => SongIdArtistTitle,
            SongIdTitleArtist => SongIdTitleArtist,
            ArtistTitleTag => ArtistTitleTag,
            TitleArtistTag => TitleArtistTag,
            SongIdArtistTitleTag => SongIdArtistTitleTag,
            SongIdTitleArtistTag => SongIdTitleArtistTag,
            _ => ArtistTitle,
        };
    }

    public static string GetDisplayName(string? value)
    {
        // Because the value is normalized first, the default arm covers ArtistTitle itself as well
        // as every unknown value, giving "Artist - Title".
        return Normalize(value) switch
        {
            TitleArtist => "Title - Artist",
            SongIdArtistTitle => "Song ID - Artist - Title",
            SongIdTitleArtist => "Song ID - Title - Artist",
            ArtistTitleTag => "Artist - Title - Tag",
            TitleArtistTag => "Title - Artist - Tag",
            SongIdArtistTitleTag => "Song ID - Artist - Title - Tag",
            SongIdTitleArtistTag => "Song ID - Title - Artist - Tag",
            _ => "Artist - Title",
        };
    }
}
