/*
 * Pairs a display device name with the text shown for it.
 */
namespace ZalsaTia.Professional.Models;

public sealed class PlaybackDisplayOption
{
    public required string DeviceName { get; init; }
    public required string DisplayName { get; init; }
}
