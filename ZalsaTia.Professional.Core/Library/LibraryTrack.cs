namespace ZalsaTia.Professional.Core.Library;

/// <summary>
/// A catalogued file with its parsed artist and title. Extension is stored upper-case without the
/// dot, for example "MP3".
/// </summary>
public sealed record LibraryTrack(
    string FilePath,
    string FileName,
    string Artist,
    string Title,
    string Extension,
    string LibraryRoot,
    bool IsFavorite,
    bool IsBad);
