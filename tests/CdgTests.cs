using Karaoke.Cdg;
using Xunit;

namespace ZalsaTia.Professional.Tests;

public sealed class CdgTests
{
    private static byte[] Packet(CdgInstruction instruction, params byte[] data)
    {
        var packet = new byte[CdgConstants.PacketSize];
        packet[0] = CdgConstants.CdgCommand;
        packet[1] = (byte)instruction;
        data.CopyTo(packet, 4);
        return packet;
    }

    /// <summary>
    /// Preset to colour 1, colours 1 red and 2 blue, a tile at the first visible cell whose top-left
    /// pixel is foreground 2, a packet of another command, then an XOR tile with foreground 3.
    /// </summary>
    private static CdgDocument BuildDocument()
    {
        var colours = new byte[16];
        colours[2] = 0x3C; // entry 1: red 15
        colours[5] = 0x0F; // entry 2: blue 15
        var tile = new byte[16];
        tile[0] = 1;
        tile[1] = 2;
        tile[2] = 1;
        tile[3] = 1;
        tile[4] = 0x20;
        var xorTile = (byte[])tile.Clone();
        xorTile[0] = 0;
        xorTile[1] = 3;

        byte[][] packets =
        [
            Packet(CdgInstruction.MemoryPreset, 1),
            Packet(CdgInstruction.LoadColorTableLow, colours),
            Packet(CdgInstruction.TileBlock, tile),
            new byte[CdgConstants.PacketSize],
            Packet(CdgInstruction.TileBlockXor, xorTile),
        ];
        return CdgDocument.Parse(packets.SelectMany(packet => packet).ToArray());
    }

    [Fact]
    public void DecoderAppliesPacketsAndReplaysFromZeroWhenSeekingBack()
    {
        var document = BuildDocument();
        Assert.Equal(5, document.TotalStreamPackets);
        Assert.Equal(4, document.Packets.Count);

        var decoder = new CdgDecoder(document);
        decoder.SeekToPacket(3);
        var visible = decoder.CreateVisibleColorIndexBuffer();
        Assert.Equal([2, 1], visible[..2]);
        Assert.Equal(1, visible[^1]);
        Assert.Equal(0xFFFF0000u, decoder.Palette.Span[1]);
        Assert.Equal(0xFF0000FFu, decoder.Palette.Span[2]);

        decoder.SeekToTime(TimeSpan.FromSeconds(1));
        Assert.Equal([1, 1], decoder.CreateVisibleColorIndexBuffer()[..2]);

        decoder.SeekToPacket(3);
        Assert.Equal(2, decoder.CreateVisibleColorIndexBuffer()[0]);
    }

    /// <summary>
    /// A solid colour-2 tile in the bottom-right cell of a colour-1 screen, then one scroll right and
    /// down: ScrollCopy wraps it round to the top-left cell, and ScrollPreset fills that cell with 3.
    /// </summary>
    [Fact]
    public void ScrollCopyWrapsTheLeavingEdgeAndScrollPresetFillsIt()
    {
        var tile = new byte[16];
        tile[1] = 2;
        tile[2] = 17;
        tile[3] = 49;
        Array.Fill(tile, (byte)0x3F, 4, 12);

        foreach (var (instruction, topLeft) in new[] { (CdgInstruction.ScrollCopy, 2), (CdgInstruction.ScrollPreset, 3) })
        {
            byte[][] packets = [Packet(CdgInstruction.MemoryPreset, 1), Packet(CdgInstruction.TileBlock, tile), Packet(instruction, 3, 0x20, 0x20)];
            var decoder = new CdgDecoder(CdgDocument.Parse(packets.SelectMany(packet => packet).ToArray()));
            decoder.SeekToPacket(3);

            Assert.Equal(topLeft, decoder.PixelIndexes.Span[0]);
            Assert.Equal(1, decoder.PixelIndexes.Span[^1]);
        }
    }

    [Fact]
    public void RenderedFrameIsOpaqueBgra()
    {
        var decoder = new CdgDecoder(BuildDocument());
        decoder.SeekToPacket(3);

        var frame = decoder.CreateVisibleFrame();

        Assert.Equal(CdgConstants.VisibleWidth * CdgConstants.VisibleHeight * 4, frame.Length);
        Assert.Equal([255, 0, 0, 255], frame[..4]);
        Assert.Equal([0, 0, 255, 255], frame[4..8]);
    }
}
