// Stand-in for the maker's Word page renderer (Lornetec.Docx.Rendering.Png): a page drawn to a PNG file. The
// stand-in writes a blank white page of the page's size at the asked resolution, as an 8-bit RGB PNG.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Lornetec.Docx.Layout.Engine;
using Lornetec.Docx.Rendering.Painting;

namespace Lornetec.Docx.Rendering.Png;

public sealed class PngRenderer
{
    public PngRenderer(PagePainter painter)
    {
    }

    public void RenderPage(PageFrame page, string file, RenderingOptions options)
    {
        var width = Math.Max(1, (int)Math.Round(page.Bounds.Width * options.Dpi / 72));
        var height = Math.Max(1, (int)Math.Round(page.Bounds.Height * options.Dpi / 72));

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bits per sample
        header[9] = 2; // RGB

        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
        {
            // Each row: filter type 0, then white pixels.
            var row = new byte[1 + width * 3];
            Array.Fill(row, (byte)0xFF, 1, width * 3);
            for (var y = 0; y < height; y++)
                zlib.Write(row);
        }

        using var png = File.Create(file);
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        var typed = Encoding.ASCII.GetBytes(type);
        png.Write(typed);
        png.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(number, ~Crc(Crc(0xFFFFFFFF, typed), data));
        png.Write(number);
    }

    private static readonly uint[] CrcTable = [.. Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    })];

    /// <summary>PNG's CRC-32 (ISO 3309) carried on over <paramref name="bytes"/>.</summary>
    private static uint Crc(uint crc, byte[] bytes)
    {
        foreach (var b in bytes)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
