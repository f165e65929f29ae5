/*
 * Lists playback displays, each with names, a screen rectangle and a primary flag.
 */
namespace ZalsaTia.Professional.Core.Display;

public interface IDisplayCatalog
{
    IReadOnlyList<PlaybackDisplay> GetDisplays();
}

public sealed record PlaybackDisplay(
    string DeviceName,
    string DisplayName,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsPrimary);
