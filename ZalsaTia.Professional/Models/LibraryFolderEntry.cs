/*
 * One library folder and the naming convention used to read its file names, which defaults to
 * artist-title.
 */
namespace ZalsaTia.Professional.Models;

public sealed class LibraryFolderEntry
{
    public string FolderPath { get; set; } = string.Empty;

    public string NamingConvention { get; set; } = LibraryNamingConvention.ArtistTitle;

    /// <summary>
    /// Example: folder C:\Karaoke with title-artist shows as "C:\Karaoke [Title - Artist]".
    /// </summary>
    public string DisplayName => $"{FolderPath} [{LibraryNamingConvention.GetDisplayName(NamingConvention)}]";
}
