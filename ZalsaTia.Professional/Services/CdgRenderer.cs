/*
 * Decodes a CDG file and copies its visible frame into a WPF bitmap that callers can display. Each
 * reset or seek moves the decoder, then redraws the entire frame into one reused byte buffer
 * before writing it to the bitmap.
 */
using Karaoke.Cdg;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalsaTia.Professional.Services;

public sealed class CdgRenderer
{
    private readonly CdgDecoder _decoder;
    /// <summary>
    /// Four bytes per pixel, matching the Bgra32 bitmap and the stride passed to WritePixels.
    /// </summary>
    private readonly byte[] _frameBuffer = new byte[CdgConstants.VisibleWidth * CdgConstants.VisibleHeight * 4];
    private readonly WriteableBitmap _bitmap = new(CdgConstants.VisibleWidth, CdgConstants.VisibleHeight, 96, 96, PixelFormats.Bgra32, null);

    public CdgRenderer(string cdgPath)
    {
        _decoder = new CdgDecoder(CdgDocument.Load(cdgPath));
        // Drawn once here so the bitmap holds the starting frame before any seek.
        RenderBitmap();
    }

    public WriteableBitmap Bitmap => _bitmap;
    public int TotalPackets => _decoder.Document.TotalStreamPackets;

    public void Reset()
    {
        _decoder.Reset();
        RenderBitmap();
    }

    public void SeekToPacket(int targetPacket)
    {
        _decoder.SeekToPacket(targetPacket);
        RenderBitmap();
    }

    private void RenderBitmap()
    {
        // The whole visible frame is copied every time.
        _decoder.RenderVisibleFrame(_frameBuffer, CdgPixelFormat.Bgra32);
        _bitmap.WritePixels(new Int32Rect(0, 0, CdgConstants.VisibleWidth, CdgConstants.VisibleHeight), _frameBuffer, CdgConstants.VisibleWidth * 4, 0);
    }
}
