/*
 * Replays parsed CD+G packets into a 300x216 buffer of 4-bit colour indexes and a 16-entry ARGB
 * palette, then exports the visible 288x192 window as indexes or 32-bit pixels. Playback only
 * moves forward: SeekToPacket applies every packet whose stream position lies before the target,
 * and a backward seek first calls Reset and replays from the start. ApplyPacket sends each
 * instruction to a handler that edits the shared pixel, palette, border and transparency state, so
 * packets must be applied in stream order. Rendering reads that state without changing it.
 */
namespace Karaoke.Cdg;

public sealed class CdgDecoder
{
    /// <summary>
    /// Row-major, border included: the pixel at (x, y) lives at y * 300 + x.
    /// </summary>
    private readonly byte[] _pixelIndexes = new byte[CdgConstants.FullWidth * CdgConstants.FullHeight];
    /// <summary>
    /// Entries are 0xAARRGGBB, loaded eight at a time by LoadColorTable; after Reset every entry is
    /// zero.
    /// </summary>
    private readonly uint[] _palette = new uint[16];

    /// <summary>
    /// Index into Document.Packets of the first packet not yet applied; it differs from the stream
    /// position because Parse drops non-graphics packets.
    /// </summary>
    private int _nextPacketListIndex;
    /// <summary>
    /// Stream position the current state represents: every kept packet with a smaller
    /// StreamPosition has been applied.
    /// </summary>
    private int _currentPacketPosition;
    /// <summary>
    /// Kept so that a later MemoryPreset can repaint the border in the last border colour.
    /// </summary>
    private byte _borderColor;
    /// <summary>
    /// -1 means no transparent colour has been defined; otherwise 0 to 15.
    /// </summary>
    private int _transparentColor = -1;

    public CdgDecoder(CdgDocument document)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        Reset();
    }

    public CdgDocument Document { get; }

    public int CurrentPacketPosition => _currentPacketPosition;
    /// <summary>
    /// At 300 packets per second, position 450 gives 1.5 seconds.
    /// </summary>
    public TimeSpan CurrentTime => TimeSpan.FromSeconds(_currentPacketPosition / (double)CdgConstants.PacketRate);

    /// <summary>
    /// Wraps the live array without copying, so later seeks change what a caller holding this sees.
    /// </summary>
    public ReadOnlyMemory<byte> PixelIndexes => _pixelIndexes;
    public ReadOnlyMemory<uint> Palette => _palette;
    public int TransparentColor => _transparentColor;

    /// <summary>
    /// Returns to the state before any packet, which SeekToPacket needs before replaying from the
    /// start.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_pixelIndexes);
        Array.Clear(_palette);

        _nextPacketListIndex = 0;
        _currentPacketPosition = 0;
        _borderColor = 0;
        _transparentColor = -1;
    }

    /// <summary>
    /// Negative times become zero; e.g. 2.5 s becomes packet floor(750) = 750, and times past the
    /// end are clamped by SeekToPacket.
    /// </summary>
    public void SeekToTime(TimeSpan time)
    {
        if (time < TimeSpan.Zero)
        {
            time = TimeSpan.Zero;
        }

        int targetPacket = (int)Math.Floor(time.TotalSeconds * CdgConstants.PacketRate);
        SeekToPacket(targetPacket);
    }

    /// <summary>
    /// The target is exclusive: seeking to 10 applies packets at stream positions 0 to 9, and the
    /// one at 10 waits for the next forward seek.
    /// </summary>
    public void SeekToPacket(int packetPosition)
    {
        packetPosition = Math.Clamp(packetPosition, 0, Document.TotalStreamPackets);

        // Packets such as XOR tiles and scrolls depend on earlier state and cannot be undone, so
        // going back means replaying from packet 0.
        if (packetPosition < _currentPacketPosition)
        {
            Reset();
        }

        var packets = Document.Packets;

        // Relies on Packets being in ascending StreamPosition order, which Parse guarantees by
        // adding them as it walks the stream.
        while (_nextPacketListIndex < packets.Count && packets[_nextPacketListIndex].StreamPosition < packetPosition)
        {
            ApplyPacket(packets[_nextPacketListIndex]);
            _nextPacketListIndex++;
        }

        // Set even when no packet sits at the target, so CurrentTime reflects the requested
        // position.
        _currentPacketPosition = packetPosition;
    }

    /// <summary>
    /// One byte per visible pixel: 288 * 192.
    /// </summary>
    public byte[] CreateVisibleColorIndexBuffer()
    {
        // A new array per call, so the result is a snapshot that later seeks do not change.
        byte[] destination = new byte[CdgConstants.VisibleWidth * CdgConstants.VisibleHeight];
        CopyVisibleColorIndexes(destination);
        return destination;
    }

    /// <summary>
    /// Throws if shorter than 288 * 192 bytes; a longer span is allowed and its extra bytes stay
    /// untouched. Output is row-major with no padding.
    /// </summary>
    public void CopyVisibleColorIndexes(Span<byte> destination)
    {
        if (destination.Length < CdgConstants.VisibleWidth * CdgConstants.VisibleHeight)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        int destinationIndex = 0;

        // Rows 12 to 203 and, below, columns 6 to 293 of the full buffer, cropping the border.
        for (int y = CdgConstants.BorderOffsetY;
             y < CdgConstants.BorderOffsetY + CdgConstants.VisibleHeight;
             y++)
        {
            int sourceRowStart = y * CdgConstants.FullWidth;

            for (int x = CdgConstants.BorderOffsetX;
                 x < CdgConstants.BorderOffsetX + CdgConstants.VisibleWidth;
                 x++)
            {
                destination[destinationIndex++] = _pixelIndexes[sourceRowStart + x];
            }
        }
    }

    /// <summary>
    /// Four bytes per pixel, 221,184 bytes in all.
    /// </summary>
    public byte[] CreateVisibleFrame(CdgPixelFormat pixelFormat = CdgPixelFormat.Bgra32, bool useTransparentColor = true)
    {
        byte[] destination = new byte[CdgConstants.VisibleWidth * CdgConstants.VisibleHeight * 4];
        RenderVisibleFrame(destination, pixelFormat, useTransparentColor);
        return destination;
    }

    /// <summary>
    /// Alpha comes only from the transparency test, never from the palette's alpha byte, so entries
    /// still zero after Reset render as opaque black.
    /// </summary>
    public void RenderVisibleFrame(Span<byte> destination, CdgPixelFormat pixelFormat = CdgPixelFormat.Bgra32, bool useTransparentColor = true)
    {
        if (destination.Length < CdgConstants.VisibleWidth * CdgConstants.VisibleHeight * 4)
        {
            throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        }

        int destinationIndex = 0;

        for (int y = CdgConstants.BorderOffsetY;
             y < CdgConstants.BorderOffsetY + CdgConstants.VisibleHeight;
             y++)
        {
            int sourceRowStart = y * CdgConstants.FullWidth;

            for (int x = CdgConstants.BorderOffsetX;
                 x < CdgConstants.BorderOffsetX + CdgConstants.VisibleWidth;
                 x++)
            {
                byte colorIndex = _pixelIndexes[sourceRowStart + x];
                uint argb = _palette[colorIndex];

                // E.g. with transparent colour 3 defined, index 3 gets alpha 0 and every other
                // index alpha 255.
                bool transparent = useTransparentColor &&
                                   _transparentColor >= 0 &&
                                   colorIndex == _transparentColor;

                byte alpha = transparent ? (byte)0 : (byte)255;

                // Splits the 0xAARRGGBB palette entry into its channels.
                byte red = (byte)((argb >> 16) & 0xFF);
                byte green = (byte)((argb >> 8) & 0xFF);
                byte blue = (byte)(argb & 0xFF);

                // Any format other than Bgra32 falls through to RGBA byte order.
                if (pixelFormat == CdgPixelFormat.Bgra32)
                {
                    destination[destinationIndex++] = blue;
                    destination[destinationIndex++] = green;
                    destination[destinationIndex++] = red;
                    destination[destinationIndex++] = alpha;
                }
                else
                {
                    destination[destinationIndex++] = red;
                    destination[destinationIndex++] = green;
                    destination[destinationIndex++] = blue;
                    destination[destinationIndex++] = alpha;
                }
            }
        }
    }

    /// <summary>
    /// Instructions not listed fall through the switch and are ignored, though SeekToPacket still
    /// counts them as applied.
    /// </summary>
    private void ApplyPacket(CdgPacket packet)
    {
        var data = packet.Data.AsSpan();

        switch (packet.Instruction)
        {
            case CdgInstruction.MemoryPreset:
                ApplyMemoryPreset(data);
                break;

            case CdgInstruction.BorderPreset:
                ApplyBorderPreset(data);
                break;

            case CdgInstruction.TileBlock:
                ApplyTileBlock(data, xor: false);
                break;

            case CdgInstruction.ScrollPreset:
                ApplyScroll(data, copy: false);
                break;

            case CdgInstruction.ScrollCopy:
                ApplyScroll(data, copy: true);
                break;

            case CdgInstruction.DefineTransparentColor:
                // Stays set until Reset; no other instruction clears it.
                _transparentColor = data[0] & 0x0F;
                break;

            case CdgInstruction.LoadColorTableLow:
                // The low table fills entries 0 to 7, the high table below fills 8 to 15.
                LoadColorTable(data, 0);
                break;

            case CdgInstruction.LoadColorTableHigh:
                LoadColorTable(data, 8);
                break;

            case CdgInstruction.TileBlockXor:
                ApplyTileBlock(data, xor: true);
                break;
        }
    }

    /// <summary>
    /// Fills the whole buffer, border included, then repaints the border so it keeps its own
    /// colour.
    /// </summary>
    private void ApplyMemoryPreset(ReadOnlySpan<byte> payload)
    {
        byte color = (byte)(payload[0] & 0x0F);
        Array.Fill(_pixelIndexes, color);
        PaintBorder();
    }

    /// <summary>
    /// Only the border area changes; the visible window is left alone.
    /// </summary>
    private void ApplyBorderPreset(ReadOnlySpan<byte> payload)
    {
        _borderColor = (byte)(payload[0] & 0x0F);
        PaintBorder();
    }

    /// <summary>
    /// Border pixels are columns 0-5 and 294-299 and rows 0-11 and 204-215.
    /// </summary>
    private void PaintBorder()
    {
        for (int y = 0; y < CdgConstants.FullHeight; y++)
        {
            for (int x = 0; x < CdgConstants.FullWidth; x++)
            {
                bool isBorder =
                    x < CdgConstants.BorderOffsetX ||
                    x >= CdgConstants.BorderOffsetX + CdgConstants.VisibleWidth ||
                    y < CdgConstants.BorderOffsetY ||
                    y >= CdgConstants.BorderOffsetY + CdgConstants.VisibleHeight;

                if (isBorder)
                {
                    _pixelIndexes[y * CdgConstants.FullWidth + x] = _borderColor;
                }
            }
        }
    }

    /// <summary>
    /// Draws one 6x12 tile. payload[2] is the tile row (0-31) and payload[3] the tile column
    /// (0-63); e.g. row 3, column 10 puts the top-left pixel at x = 60, y = 36.
    /// </summary>
    private void ApplyTileBlock(ReadOnlySpan<byte> payload, bool xor)
    {
        byte backgroundColor = (byte)(payload[0] & 0x0F);
        byte foregroundColor = (byte)(payload[1] & 0x0F);

        int row = (payload[2] & 0x1F) * CdgConstants.TileHeight;
        int column = (payload[3] & 0x3F) * CdgConstants.TileWidth;

        for (int tileRow = 0; tileRow < CdgConstants.TileHeight; tileRow++)
        {
            int y = row + tileRow;

            // Masked positions can reach past the 300x216 buffer, and pixels that fall outside it
            // are skipped.
            if (y >= CdgConstants.FullHeight)
            {
                continue;
            }

            // Bytes 4 to 15 hold one row each; only the low six bits are used.
            byte bitmap = (byte)(payload[4 + tileRow] & 0x3F);

            for (int tileColumn = 0; tileColumn < CdgConstants.TileWidth; tileColumn++)
            {
                int x = column + tileColumn;

                if (x >= CdgConstants.FullWidth)
                {
                    continue;
                }

                // Bit 5 is the leftmost pixel: column 0 tests 0x20, column 5 tests 0x01. E.g.
                // bitmap 0b101000 gives foreground in columns 0 and 2.
                int bitMask = 0x20 >> tileColumn;

                byte color = (bitmap & bitMask) != 0
                    ? foregroundColor
                    : backgroundColor;

                int pixelIndex = y * CdgConstants.FullWidth + x;

                // XOR mode combines the existing index with the chosen one, e.g. 5 ^ 3 = 6; both
                // are 0-15, so the result stays a valid palette index.
                _pixelIndexes[pixelIndex] = xor
                    ? (byte)(_pixelIndexes[pixelIndex] ^ color)
                    : color;
            }
        }
    }

    /// <summary>
    /// Each entry uses two bytes of six bits each: red is msb bits 5-2, green is msb bits 1-0 then
    /// lsb bits 5-4, blue is lsb bits 3-0. Multiplying by 17 stretches 0-15 to 0-255; e.g. msb
    /// 0x3C, lsb 0x0F gives 0xFFFF00FF.
    /// </summary>
    private void LoadColorTable(ReadOnlySpan<byte> payload, int offset)
    {
        for (int i = 0; i < 8; i++)
        {
            int msb = payload[i * 2] & 0x3F;
            int lsb = payload[i * 2 + 1] & 0x3F;

            byte red = (byte)(((msb & 0b111100) >> 2) * 17);
            byte green = (byte)((((msb & 0b0011) << 2) | ((lsb & 0b110000) >> 4)) * 17);
            byte blue = (byte)((lsb & 0b001111) * 17);

            _palette[offset + i] =
                0xFF000000 |
                ((uint)red << 16) |
                ((uint)green << 8) |
                blue;
        }
    }

    /// <summary>
    /// Shifts the whole 300x216 buffer by one tile. Bits 4-5 of payload[1] and payload[2] pick the
    /// shift; 1 reads pixels 6 right or 12 down, moving the image left or up; 2 moves it the other
    /// way; 0 and 3 do not move it.
    /// </summary>
    private void ApplyScroll(ReadOnlySpan<byte> payload, bool copy)
    {
        byte fillColor = (byte)(payload[0] & 0x0F);

        int horizontalCommand = (payload[1] >> 4) & 0x03;
        int verticalCommand = (payload[2] >> 4) & 0x03;

        int horizontalOffset = horizontalCommand switch
        {
            1 => CdgConstants.TileWidth,
            2 => -CdgConstants.TileWidth,
            _ => 0
        };

        int verticalOffset = verticalCommand switch
        {
            1 => CdgConstants.TileHeight,
            2 => -CdgConstants.TileHeight,
            _ => 0
        };

        // With no shift on either axis, nothing changes, not even the fill colour.
        if (horizontalOffset == 0 && verticalOffset == 0)
        {
            return;
        }

        // Shifting in place would read pixels already overwritten, so the pre-scroll image is
        // snapshotted.
        byte[] source = new byte[_pixelIndexes.Length];
        Buffer.BlockCopy(_pixelIndexes, 0, source, 0, source.Length);

        for (int y = 0; y < CdgConstants.FullHeight; y++)
        {
            for (int x = 0; x < CdgConstants.FullWidth; x++)
            {
                int sourceX = x + horizontalOffset;
                int sourceY = y + verticalOffset;

                int destinationIndex = y * CdgConstants.FullWidth + x;

                // Example of the wrap: with offset +6, x = 297 reads sourceX 303, which wraps to
                // column 3; adding one full width or height is enough because shifts never exceed
                // one tile.
                if (sourceX < 0 ||
                    sourceX >= CdgConstants.FullWidth ||
                    sourceY < 0 ||
                    sourceY >= CdgConstants.FullHeight)
                {
                    // Pixels uncovered by the shift get the fill colour for ScrollPreset. For
                    // ScrollCopy they take the pixels that left the opposite edge.
                    _pixelIndexes[destinationIndex] = copy
                        ? source[(sourceY + CdgConstants.FullHeight) % CdgConstants.FullHeight * CdgConstants.FullWidth +
                                 (sourceX + CdgConstants.FullWidth) % CdgConstants.FullWidth]
                        : fillColor;

                    continue;
                }

                _pixelIndexes[destinationIndex] =
                    source[sourceY * CdgConstants.FullWidth + sourceX];
            }
        }
    }
}
