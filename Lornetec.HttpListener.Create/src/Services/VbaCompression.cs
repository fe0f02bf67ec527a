using System.Buffers.Binary;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The compression a VBA project's source lives inside (MS-OVBA 2.4.1): 4096-byte chunks, each a header
/// saying how long it is and whether it is compressed, the compressed ones run as a copy token that names
/// how far back and how long to copy, taken 8 at a time behind a flag byte.
/// </summary>
public static class VbaCompression
{
    private const int ChunkBytes = 4096;

    public static byte[] Decompress(ReadOnlySpan<byte> container, int maxBytes = VbaCompoundFile.MaxStreamBytes)
    {
        // The container opens with a signature byte of 1 before its first chunk header.
        if (container.Length == 0 || container[0] != 1)
        {
            throw new InvalidDataException("the compressed source does not start as MS-OVBA says");
        }

        var output = new List<byte>(Math.Min(maxBytes, container.Length * 3));
        var position = 1;
        while (position < container.Length)
        {
            if (position + 2 > container.Length)
            {
                throw new InvalidDataException("a chunk header is cut short");
            }

            var header = BinaryPrimitives.ReadUInt16LittleEndian(container[position..]);
            // A header of 0xB0FF has a size field of 255, so that chunk spans 258 bytes, its two
            // header bytes included.
            var length = (header & 0x0FFF) + 3;           // The bytes the chunk occupies: the header and whatever follows it.
            // Bits 12 to 14 must read 0b011, and the top bit says whether the chunk is compressed.
            if ((header & 0x7000) != 0x3000)
            {
                throw new InvalidDataException("a chunk's signature is not MS-OVBA's");
            }

            var compressed = (header & 0x8000) != 0;
            // A length running past the container is clamped, so a compressed last chunk may end
            // where the data ends.
            var chunkEnd = Math.Min(container.Length, position + length);
            // Copy distances reach back only into this chunk's own output, which is counted from
            // here.
            var chunkStart = output.Count;
            position += 2;

            if (!compressed)
            {
                // A raw chunk always holds a full 4096 bytes, which is a header size field of
                // 0xFFF.
                if (chunkEnd - position != ChunkBytes)
                {
                    throw new InvalidDataException("an uncompressed chunk is not 4096 bytes");
                }

                Append(output, container[position..chunkEnd], maxBytes);
                position = chunkEnd;
                continue;
            }

            while (position < chunkEnd)
            {
                var flags = container[position++];
                for (var bit = 0; bit < 8 && position < chunkEnd; bit++)
                {
                    // Flag bits are read lowest first. A clear bit is one literal byte, and a set
                    // bit is a two-byte copy token.
                    if ((flags & (1 << bit)) == 0)
                    {
                        Append(output, container.Slice(position++, 1), maxBytes);
                        continue;
                    }

                    if (position + 2 > chunkEnd)
                    {
                        throw new InvalidDataException("a copy token is cut short");
                    }

                    var token = BinaryPrimitives.ReadUInt16LittleEndian(container[position..]);
                    position += 2;
                    var (distance, run) = Unpack(token, output.Count - chunkStart);
                    // This rejects a copy that reaches before the chunk or fills it past 4096
                    // bytes.
                    if (distance > output.Count - chunkStart || (output.Count - chunkStart) + run > ChunkBytes)
                    {
                        throw new InvalidDataException("a copy token reaches outside its chunk");
                    }

                    if (output.Count + run > maxBytes)
                    {
                        throw new InvalidDataException("the source is larger than Create reads");
                    }

                    // Byte by byte, because a copy may overlap what it is copying - that is how a run of
                    // one repeated byte is written.
                    var from = output.Count - distance;
                    for (var i = 0; i < run; i++)
                    {
                        output.Add(output[from + i]);
                    }
                }
            }
        }

        return output.ToArray();
    }

    /// <summary>The (distance, length) a copy token names, for the bit count the chunk so far fixes
    /// (MS-OVBA 2.4.1.3.19.1): the head takes its top bits by how far in it is, the rest is the length.</summary>
    public static (int distance, int run) Unpack(ushort token, int intoChunk)
    {
        // The first byte of a chunk cannot be a copy, because nothing precedes it in the chunk.
        if (intoChunk < 1)
        {
            throw new InvalidDataException("a copy token comes before anything to copy");
        }

        // At 10 bytes into the chunk, bits is 4 and mask is 0x0FFF. Token 0x1002 then gives
        // distance (0x1000 >> 12) + 1 = 2 and run 2 + 3 = 5, so the copy overlaps its own source.
        var bits = BitCount(intoChunk);
        var mask = 0xFFFF >> bits;
        return (((token & ~mask & 0xFFFF) >> (16 - bits)) + 1, (token & mask) + 3);
    }

    public static int BitCount(int intoChunk)
    {
        // This finds the smallest bit count, at least 4, with 2^bits >= intoChunk: 1 to 16 give 4,
        // 17 gives 5, and 4096 gives 12.
        var bits = 4;
        while (1 << bits < intoChunk)
        {
            bits++;
        }

        return bits;
    }

    private static void Append(List<byte> output, ReadOnlySpan<byte> bytes, int maxBytes)
    {
        if (output.Count + bytes.Length > maxBytes)
        {
            throw new InvalidDataException("the source is larger than Create reads");
        }

        foreach (var b in bytes)
        {
            output.Add(b);
        }
    }
}
