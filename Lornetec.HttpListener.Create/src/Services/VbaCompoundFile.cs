using System.Buffers.Binary;
using System.Text;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A reader for the MS-CFB containers a VBA project lives inside: the FAT chains, the mini FAT for the
/// small streams, and the directory tree that names them. Read-only and bounded, because a document that
/// reaches it gets no other.
/// </summary>
public sealed class VbaCompoundFile
{
    /// <summary>The largest file worth reading. A vbaProject.bin is tens of kilobytes; anything past this
    /// is not one, and reading it would be the server doing work the request did not ask for.</summary>
    public const int MaxFileBytes = 64 * 1024 * 1024;

    /// <summary>The largest single stream worth materialising. The vbaProject.bin of a document with an
    /// ordinary macro is under a megabyte; 16 MiB leaves room for the forms and modules of a larger one. A
    /// stream past this is one we will not decompress, and reading it whole would be the server doing work
    /// the request did not ask for.</summary>
    public const int MaxStreamBytes = 16 * 1024 * 1024;

    private const int HeaderBytes = 512;
    private const int EntryBytes = 128;
    private const int MiniSectorBytes = 64;
    private const int MaxEntries = 65536;
    private const uint MaxRegularSector = 0xFFFFFFFAu;      // Above it, the sentinels.
    private const uint EndOfChain = 0xFFFFFFFEu;
    private const uint NoStream = 0xFFFFFFFFu;

    /// <remarks>The first chunk of 109 entries; everything past is reached through the DIFAT chain.</remarks>
    private const int HeaderDifatEntries = 109;

    private readonly byte[] _file;
    private readonly int _sectorSize;
    private readonly long _sectorCount;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly uint _miniCutoff;
    private readonly List<Entry> _entries;
    private readonly byte[] _miniStream;

    private static ReadOnlySpan<byte> Magic => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    private VbaCompoundFile(byte[] file, int sectorSize, long sectorCount, uint[] fat, uint[] miniFat,
        uint miniCutoff, List<Entry> entries, byte[] miniStream)
    {
        _file = file;
        _sectorSize = sectorSize;
        _sectorCount = sectorCount;
        _fat = fat;
        _miniFat = miniFat;
        _miniCutoff = miniCutoff;
        _entries = entries;
        _miniStream = miniStream;
    }

    public static bool HasMagic(ReadOnlySpan<byte> head) => head.StartsWith(Magic);

    /// <summary>Opens a compound file, or fails on one the reader cannot trust to be whole.</summary>
    public static VbaCompoundFile Open(byte[] file)
    {
        if (file.Length < HeaderBytes || !HasMagic(file))
        {
            throw new InvalidDataException("it is not a compound file");
        }

        if (file.Length > MaxFileBytes)
        {
            throw new InvalidDataException("it is larger than Create reads");
        }

        var header = file.AsSpan(0, HeaderBytes);
        var sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(header[30..]);
        var miniSectorShift = BinaryPrimitives.ReadUInt16LittleEndian(header[32..]);

        // A sector is 512 or 4096 bytes and a mini sector 64; anything else belongs to a sector size the
        // rest of the format was not written for.
        if (sectorShift is not (9 or 12) || miniSectorShift != 6)
        {
            throw new InvalidDataException("its sector sizes are not ones the format allows");
        }

        var sectorSize = 1 << sectorShift;
        // Sector n starts at (n + 1) * sectorSize because the header fills the first slot. A
        // 5,632-byte file with 512-byte sectors therefore holds (5632 - 512) / 512 = 10 sectors,
        // numbered 0 to 9, and a partial trailing sector is not counted.
        var sectorCount = (file.Length - sectorSize) / sectorSize;
        if (sectorCount <= 0)
        {
            throw new InvalidDataException("it has no sectors");
        }

        var fat = ReadFat(file, header, sectorSize, sectorCount);
        var miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(header[56..]);
        if (miniCutoff != 4096)
        {
            // The cutoff is a property of the format version; a file that says otherwise is not one of the
            // two this reader understands, and reading it would read the streams the wrong size.
            throw new InvalidDataException("its mini stream cutoff is not the format's");
        }

        // The directory declares no size, so its chain is read to its end-of-chain marker. A start
        // that is itself that marker yields no entries and fails below as having no root.
        var directory = Chain(file, fat, BinaryPrimitives.ReadUInt32LittleEndian(header[48..]),
            sectorSize, sectorCount, null);
        var entries = new List<Entry>();
        var major = BinaryPrimitives.ReadUInt16LittleEndian(header[26..]);
        // Entries past 65536 are not read, which bounds the list and every tree walk over it.
        for (var offset = 0; offset + EntryBytes <= directory.Length && entries.Count < MaxEntries; offset += EntryBytes)
        {
            entries.Add(ReadEntry(directory.AsSpan(offset, EntryBytes), major));
        }

        // Entry 0 must be the root (type 5). Path lookup starts there, and its stream holds every
        // mini sector.
        if (entries.Count == 0 || entries[0].Type != 5)
        {
            throw new InvalidDataException("it has no root entry");
        }

        var root = entries[0];
        // The mini stream is itself an ordinary FAT chain, cut at the root's declared size.
        var miniStream = root.Size == 0
            ? []
            : Chain(file, fat, root.Start, sectorSize, sectorCount, root.Size);
        var miniFatSectorCount = BinaryPrimitives.ReadUInt32LittleEndian(header[64..]);
        var miniFatStart = BinaryPrimitives.ReadUInt32LittleEndian(header[60..]);

        var miniFatBytes = miniFatSectorCount == 0
            ? []
            : Chain(file, fat, miniFatStart, sectorSize, sectorCount, null);
        // Each mini FAT entry is four bytes, and trailing bytes that do not make a whole entry are
        // dropped.
        var miniTable = new uint[miniFatBytes.Length / 4];
        for (var i = 0; i < miniTable.Length; i++)
        {
            miniTable[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatBytes.AsSpan(i * 4));
        }

        return new VbaCompoundFile(file, sectorSize, sectorCount, fat, miniTable, miniCutoff, entries, miniStream);
    }

    /// <summary>The bytes of the stream that path names, or null when there is none. Paths are names joined
    /// by '/' from the root, and names compare without their case - OLE treats them so.</summary>
    public byte[] Read(string path)
    {
        var entry = Find(path);
        if (entry is not { IsStream: true })
        {
            return null;
        }

        if (entry.Size > MaxStreamBytes)
        {
            throw new InvalidDataException($"its stream '{path}' is larger than Create reads");
        }

        // Only a stream below 4096 bytes lives in the mini stream, so one of exactly 4096 bytes is
        // read from regular sectors.
        return entry.Size < _miniCutoff
            ? MiniChain(entry.Start, entry.Size)
            : Chain(_file, _fat, entry.Start, _sectorSize, _sectorCount, entry.Size);
    }

    /// <summary>The names of the streams and storages directly inside path's storage, in directory order.</summary>
    public IReadOnlyList<string> Children(string path)
    {
        var entry = Find(path);
        if (entry is not { IsStorage: true })
        {
            return [];
        }

        var names = new List<string>();
        foreach (var child in ChildrenOf(entry))
        {
            names.Add(child.Name);
        }

        return [.. names];
    }

    private Entry Find(string path)
    {
        var current = _entries[0];
        // Empty parts are dropped, so "" and "/" name the root and "a//b" is "a/b". When two
        // siblings differ only in case, the first one the tree walk meets wins.
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!current.IsStorage)
            {
                return null;
            }

            var child = ChildrenOf(current).FirstOrDefault(child =>
                string.Equals(child.Name, part, StringComparison.OrdinalIgnoreCase));
            if (child is null)
            {
                return null;
            }

            current = child;
        }

        return current;
    }

    /// <summary>The entries bound by an entry's Left/Right/Child red-black tree, found by the references
    /// the directory carries rather than by a walk that trusts the order entries happen to be in.</summary>
    private List<Entry> ChildrenOf(Entry storage)
    {
        var children = new List<Entry>();
        var seen = new HashSet<uint>();
        var pending = new Stack<uint>();
        // This walk uses a stack rather than recursion, so a deep or lopsided tree cannot overflow
        // the call stack. The seen set stops a Left/Right/Child cycle from repeating, and the
        // order returned is the walk's, not a sorted one.
        pending.Push(storage.Child);
        while (pending.Count > 0)
        {
            var index = pending.Pop();
            if (index == NoStream || index >= _entries.Count || !seen.Add(index))
            {
                continue;
            }

            var child = _entries[(int)index];
            // An unused entry (type 0) is neither listed nor followed, so anything reachable only
            // through it is not listed.
            if (child.Type == 0)
            {
                continue;
            }

            children.Add(child);
            pending.Push(child.Left);
            pending.Push(child.Right);
        }

        return children;
    }

    /// <summary>A stream small enough to live in the mini FAT: its chain runs through sectors inside the
    /// root entry's stream, 64 bytes at a time, not through the file's own sectors.</summary>
    private byte[] MiniChain(uint start, long size)
    {
        var bytes = new byte[size];
        var sector = start;
        var copied = 0L;
        var hops = 0L;
        while (copied < size)
        {
            // Every sector here is below the mini FAT's length, so more hops than that can only
            // mean a revisit, and a looping chain fails instead of spinning. Mini sector 5, for
            // example, begins at byte 320 of the mini stream.
            if (sector >= _miniFat.Length || sector * MiniSectorBytes + MiniSectorBytes > _miniStream.Length
                || ++hops > _miniFat.Length)
            {
                throw new InvalidDataException("a mini stream chain runs outside the file");
            }

            var take = (int)Math.Min(MiniSectorBytes, size - copied);
            Array.Copy(_miniStream, sector * MiniSectorBytes, bytes, copied, take);
            copied += take;
            sector = _miniFat[sector];
        }

        return bytes;
    }

    /// <summary>The bytes of a regular FAT chain, stopped at the stream's own size when it has one - a
    /// chain is padded out to whole sectors and the declared size is what says where it ends.</summary>
    private static byte[] Chain(byte[] file, uint[] fat, uint start, int sectorSize, long sectorCount, long? size)
    {
        if (size > MaxFileBytes)
        {
            throw new InvalidDataException("a stream claims more than the file holds");
        }

        using var bytes = new MemoryStream();
        var sector = start;
        var hops = 0L;
        while (sector != EndOfChain && (size is null || bytes.Length < size))
        {
            // EndOfChain ends the loop above. Any other sentinel fails here, as does a sector past
            // the file or the FAT, or more hops than there are sectors, which means the chain
            // loops.
            if (sector > MaxRegularSector || sector >= sectorCount || sector >= fat.Length || ++hops > sectorCount)
            {
                throw new InvalidDataException("a sector chain runs outside the file or loops");
            }

            // For example, sector 3 with 512-byte sectors begins at byte 2048.
            var offset = (long)(sector + 1) * sectorSize;
            if (offset + sectorSize > file.Length)
            {
                throw new InvalidDataException("a sector is past the end of the file");
            }

            // The last sector is padding past the stream's end, so each is copied only as far as there is
            // stream left to copy - an unbounded stream has no end, so it takes them all.
            bytes.Write(file, (int)offset, (int)Math.Min(sectorSize, (size ?? long.MaxValue) - bytes.Length));
            sector = fat[sector];
        }

        // A chain that reaches end-of-chain before its declared size fails rather than returning a
        // short stream.
        if (size is not null && bytes.Length < size)
        {
            throw new InvalidDataException("a stream is shorter than it says");
        }

        return bytes.ToArray();
    }

    /// <summary>The full FAT: the sectors the header's first 109 entries and the DIFAT chain after them
    /// name, read in order. The table is an array indexed by sector number, so its entries are numbered as
    /// they come - sector n covers indexes n * entries-per-sector onwards.</summary>
    private static uint[] ReadFat(byte[] file, ReadOnlySpan<byte> header, int sectorSize, long sectorCount)
    {
        var fatSectors = new List<uint>();
        var fatSectorCount = BinaryPrimitives.ReadUInt32LittleEndian(header[44..]);
        // Each FAT sector is itself a sector, so a count above the file's sectors cannot be right.
        if (fatSectorCount == 0 || fatSectorCount > sectorCount)
        {
            throw new InvalidDataException("its FAT size is impossible");
        }

        // The header's DIFAT array starts at byte 76, and its 109 entries of 4 bytes fill the
        // header to byte 512.
        for (var i = 0; i < HeaderDifatEntries && fatSectors.Count < fatSectorCount; i++)
        {
            fatSectors.Add(BinaryPrimitives.ReadUInt32LittleEndian(header[(76 + i * 4)..]));
        }

        var difat = BinaryPrimitives.ReadUInt32LittleEndian(header[68..]);
        var entriesPerSector = sectorSize / 4;
        var hops = 0L;
        // A sentinel in the next-DIFAT field ends the chain. If FAT sectors are still owed at that
        // point, the check below fails.
        while (fatSectors.Count < fatSectorCount && difat <= MaxRegularSector)
        {
            if (difat >= sectorCount || ++hops > sectorCount)
            {
                throw new InvalidDataException("its DIFAT chain runs outside the file or loops");
            }

            // Because difat is below sectorCount, this whole sector lies inside the file.
            var offset = (int)((long)(difat + 1) * sectorSize);
            // With 512-byte sectors, a DIFAT sector carries 127 FAT sector numbers and then the
            // link to the next.
            for (var i = 0; i < entriesPerSector - 1 && fatSectors.Count < fatSectorCount; i++)
            {
                fatSectors.Add(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(offset + i * 4)));
            }

            // The last entry of a DIFAT sector is the next sector of the chain, not a FAT sector.
            difat = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(offset + (entriesPerSector - 1) * 4));
        }

        if (fatSectors.Count < fatSectorCount)
        {
            throw new InvalidDataException("its FAT is not all there");
        }

        // With 512-byte sectors each FAT sector gives 128 entries, so FAT sector i covers sector
        // numbers i * 128 to i * 128 + 127.
        var fat = new uint[fatSectors.Count * entriesPerSector];
        for (var i = 0; i < fatSectors.Count; i++)
        {
            var sector = fatSectors[i];
            if (sector >= sectorCount)
            {
                throw new InvalidDataException("a FAT sector is outside the file");
            }

            var offset = (int)((long)(sector + 1) * sectorSize);
            for (var j = 0; j < entriesPerSector; j++)
            {
                fat[i * entriesPerSector + j] = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(offset + j * 4));
            }
        }

        return fat;
    }

    /// <summary>One 128-byte directory entry: its name (a 64-byte UTF-16 field with its own byte length,
    /// which counts the terminating NUL), its place in the tree, and its chain and size. The name is taken
    /// only for an entry that names something - the type says whether it does.</summary>
    private static Entry ReadEntry(ReadOnlySpan<byte> entry, int major)
    {
        var type = entry[66];
        var length = BinaryPrimitives.ReadUInt16LittleEndian(entry[64..]);
        // The length counts the terminating NUL, which is dropped: length 2 gives an empty name
        // and 64 gives 31 characters. An odd or out-of-range length leaves the name empty, so no
        // path finds that entry.
        var name = type != 0 && length is >= 2 and <= 64 && length % 2 == 0
            ? Encoding.Unicode.GetString(entry[..(length - 2)])
            : "";
        var size = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[120..]);
        if (major == 3)
        {
            size &= 0xFFFFFFFF;          // A version-3 sector holds 512 bytes; the size has no business above 32 bits.
        }

        // A 64-bit size above long.MaxValue turns negative when cast, and is rejected here.
        if (size < 0)
        {
            throw new InvalidDataException("a directory entry's size is impossible");
        }

        return new Entry(name, type,
            BinaryPrimitives.ReadUInt32LittleEndian(entry[68..]),
            BinaryPrimitives.ReadUInt32LittleEndian(entry[72..]),
            BinaryPrimitives.ReadUInt32LittleEndian(entry[76..]),
            BinaryPrimitives.ReadUInt32LittleEndian(entry[116..]),
            size);
    }

    private sealed record Entry(string Name, byte Type, uint Left, uint Right, uint Child, uint Start, long Size)
    {
        public bool IsStorage => Type is 1 or 5;
        public bool IsStream => Type == 2;
    }
}
