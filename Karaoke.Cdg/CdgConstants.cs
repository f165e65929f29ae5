/*
 * Shared sizes for parsing and decoding: packet length and rate, the 300x216 pixel buffer with its
 * 288x192 visible window and offsets, tile size, and command masking.
 */
namespace Karaoke.Cdg;

public static class CdgConstants
{
    public const int PacketSize = 24;
    public const int PacketRate = 300;

    public const int FullWidth = 300;
    public const int FullHeight = 216;

    public const int VisibleWidth = 288;
    public const int VisibleHeight = 192;

    public const int BorderOffsetX = 6;
    public const int BorderOffsetY = 12;

    public const int TileWidth = 6;
    public const int TileHeight = 12;

    public const int CommandMask = 0x3F;
    public const int CdgCommand = 0x09;
}
