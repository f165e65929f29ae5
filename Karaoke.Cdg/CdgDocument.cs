/*
 * Reads a .cdg byte stream as consecutive 24-byte packets and keeps only those whose masked
 * command byte selects graphics, recording each one's instruction, 16-byte payload and position in
 * the full stream. TotalStreamPackets and Duration count every whole packet, kept or not, so
 * timing stays aligned with the stream for CdgDecoder's seeking.
 */
using System.Collections.ObjectModel;

namespace Karaoke.Cdg;

public sealed class CdgDocument
{
    /// <summary>
    /// E.g. 18,000 stream packets give a Duration of 60 seconds.
    /// </summary>
    private CdgDocument(
        IReadOnlyList<CdgPacket> packets,
        int totalStreamPackets)
    {
        Packets = packets;
        TotalStreamPackets = totalStreamPackets;
        Duration = TimeSpan.FromSeconds(totalStreamPackets / (double)CdgConstants.PacketRate);
    }

    public IReadOnlyList<CdgPacket> Packets { get; }
    public int TotalStreamPackets { get; }
    public TimeSpan Duration { get; }

    public static CdgDocument Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Reads the whole file into memory before parsing.
        byte[] bytes = File.ReadAllBytes(path);
        return Parse(bytes);
    }

    /// <summary>
    /// Parses a complete .cdg file.
    /// Packets with other command bytes are ignored.
    /// </summary>
    public static CdgDocument Parse(ReadOnlySpan<byte> bytes)
    {
        // A trailing partial packet is dropped: 100 bytes give 4 packets and 4 leftover bytes.
        // Empty input gives no packets and zero duration.
        int totalStreamPackets = bytes.Length / CdgConstants.PacketSize;
        List<CdgPacket> packets = new(totalStreamPackets);

        for (int packetIndex = 0; packetIndex < totalStreamPackets; packetIndex++)
        {
            int offset = packetIndex * CdgConstants.PacketSize;
            int command = bytes[offset] & CdgConstants.CommandMask;

            if (command != CdgConstants.CdgCommand)
            {
                continue;
            }

            // Values outside CdgInstruction still get cast and are later ignored by the decoder.
            byte instruction = (byte)(bytes[offset + 1] & CdgConstants.CommandMask);

            packets.Add(new CdgPacket(
                StreamPosition: packetIndex,
                Instruction: (CdgInstruction)instruction,
                Data: bytes.Slice(offset + 4, 16).ToArray()));
        }

        return new CdgDocument(
            packets: new ReadOnlyCollection<CdgPacket>(packets),
            totalStreamPackets: totalStreamPackets);
    }
}

/// <summary>
/// StreamPosition counts skipped packets too, so it is the packet's index in the full stream, not
/// in Packets.
/// </summary>
public sealed record CdgPacket(
    int StreamPosition,
    CdgInstruction Instruction,
    byte[] Data);

public enum CdgInstruction : byte
{
    MemoryPreset = 1,
    BorderPreset = 2,
    TileBlock = 6,
    ScrollPreset = 20,
    ScrollCopy = 24,
    DefineTransparentColor = 28,
    LoadColorTableLow = 30,
    LoadColorTableHigh = 31,
    TileBlockXor = 38
}

/// <summary>
/// Both formats put alpha last; they differ only in red and blue order.
/// </summary>
public enum CdgPixelFormat
{
    Bgra32,
    Rgba32
}
