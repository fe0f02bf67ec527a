using System.Buffers.Binary;
using System.Text;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Reads the controls of a macro project's forms, each with the caption the form shows
/// against it. A form's fields can then be asked for in the words the form puts beside
/// them.
/// </summary>
public static class VbaForms
{
    /// <summary>
    /// TextBox through ToggleButton must stay consecutive for the range test in Caption.
    /// </summary>
    private const int Label    = 21, TextBox = 23, ListBox = 24, ComboBox = 25, CheckBox = 26,
                      OptionButton = 27, ToggleButton = 28;
    // A label on the same row to the left of a field is its caption. Otherwise the caption
    // is a label above the field within reach whose left stands near the field's.
    private const int SameRow = 300, RowsAbove = 1300, AboveLeft = 800;

    /// <summary>
    /// Never more controls than any real form has, so the guards below bound their own
    /// work without restricting a genuine one.
    /// </summary>
    public const int MaxControls = 2000;

    /// <remarks>
    /// Bounds how deep nested frames and pages are followed. It limits the work on a cycle
    /// as surely as on deep nesting.
    /// </remarks>
    private const int MaxDepth = 8;

    private sealed record Site(string Name, int Kind, int Id, int Left, int Top, int Size);

    private static readonly Dictionary<int, string> Kinds = new()
    {
        [TextBox] = "text", [ComboBox] = "combo", [ListBox] = "list",
        [CheckBox] = "check", [OptionButton] = "option", [ToggleButton] = "toggle",
    };

    /// <summary>
    /// Every control of a known kind that the project's forms define. Empty for a project
    /// with no forms.
    /// </summary>
    public static IReadOnlyList<VbaFormControl> Controls(VbaCompoundFile file, int codePage)
    {
        var controls = new List<VbaFormControl>();
        // A malformed form ends the whole reading, but controls already added are kept. An
        // unavailable code page ends it with an empty list.
        try
        {
            Encoding encoding = Encoding.GetEncoding(codePage);
            foreach (string form in file.Children(string.Empty))
                Read(file, form, form, null, encoding, controls, depth: 0);
        }
        // A file that is not what it claims is not an error: only the captions are lost.
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or NotSupportedException) { }
        return controls;
    }

    /// <summary>
    /// Each control's caption by its name. Where two controls share a name, the first one
    /// wins.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CaptionsOf(IEnumerable<VbaFormControl> controls)
    {
        // Names are compared without regard to case.
        var captions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (VbaFormControl control in controls)
        {
            if (control.Caption is { } caption)
                captions.TryAdd(control.Name, caption);
        }
        return captions;
    }

    /// <remarks>
    /// Reads one form's <c>f</c> and <c>o</c> streams. It then reads the forms that the
    /// form's frames and pages hold, up to <see cref="MaxDepth"/>.
    /// </remarks>
    private static void Read(VbaCompoundFile file, string form, string storage, string? frame, Encoding encoding, List<VbaFormControl> controls, int depth)
    {
        // Past MaxDepth, and for a storage with no f stream, nothing is added.
        byte[]? body = depth > MaxDepth ? null : file.Read(storage + "/f");
        if (body is null) return;
        // Without an o stream, any site with data throws at the size check, and the reading stops
        // there.
        byte[] data = file.Read(storage + "/o") ?? [];

        List<Site> sites = Sites(body, encoding);
        string? ownCaption = frame is null ? null : OwnCaption(body, encoding);

        // Each site's data is the next bytes of the form's own data block.
        var own = new Dictionary<Site, (string? Caption, string? Value)>();
        int at = 0;
        foreach (Site site in sites)
        {
            // Written as a subtraction so that at plus a huge size cannot overflow. The value at
            // never exceeds the data's length, so the right side is never negative.
            if (site.Size > data.Length - at)
                throw new InvalidDataException("a form control runs past its form's data");
            // The o stream holds no offsets, so sites must be taken in the order the f stream
            // lists them. Reordering them shifts every later control's data.
            own[site] = Caption(data.AsSpan(at, site.Size), site.Kind, encoding);
            at += site.Size;
        }
        // Labels with no text are left out, so they never hide a farther label that has one.
        var labels = sites.Where(site => site.Kind == Label && own[site].Caption is { Length: > 0 }).ToList();

        foreach (Site site in sites)
        {
            if (!Kinds.TryGetValue(site.Kind, out string? type)) continue;
            // A check box's caption is its own wording. A label elsewhere on the form is a
            // different question, and most often a wider instruction of which the box is
            // one word.
            string? caption = site.Kind is CheckBox or ToggleButton or OptionButton ? own[site].Caption : LabelFor(site, labels, own);
            string? groupName = own[site].Value;
            groupName = groupName is { Length: > 0 } ? groupName : null;
            // An option button's group is the one it names itself, else the frame it sits
            // in. Where it names none, the frame's own caption is its heading.
            string? group = site.Kind == OptionButton ? groupName ?? frame : null;
            // Given only when the button names no group of its own, since then the frame is its
            // group.
            string? heading = site.Kind == OptionButton && groupName == null ? ownCaption : null;
            controls.Add(new VbaFormControl(
                form, site.Name, type,
                caption is { Length: > 0 } ? caption : null,
                group, heading));
        }

        // A frame or page holds its own form in a child storage named after its site's id.
        // That form's controls are read with the site's name as their frame.
        foreach (string child in file.Children(storage).Where(child => child.Length > 1 && child[0] is 'I' or 'i' && child.Substring(1).All(char.IsAsciiDigit)))
        {
            // A digit run too long for an int parses as -1.
            int id = int.TryParse(child.AsSpan(1), out int n) ? n : -1;
            // Child forms are read after this form's controls are added, so outer controls come
            // first and win in CaptionsOf. When no site has the id, the frame is null and its
            // option buttons get no heading.
            Read(file, form, storage + "/" + child, sites.FirstOrDefault(site => site.Id == id)?.Name, encoding, controls, depth + 1);
        }
    }

    /// <summary>
    /// A field's caption is its label. That is the nearest label to its left on the same
    /// row. Failing that, it is the lowest label above the field within reach.
    /// </summary>
    private static string? LabelFor(Site field, List<Site> labels, Dictionary<Site, (string? Caption, string? Value)> own) =>
        (labels.Where(label => Math.Abs(label.Top - field.Top) <= SameRow && label.Left < field.Left).MaxBy(label => label.Left)
            ?? labels.Where(label => label.Top < field.Top && field.Top - label.Top <= RowsAbove && Math.Abs(label.Left - field.Left) <= AboveLeft).MaxBy(label => label.Top))
        is { } found ? own[found].Caption : null;

    /// <summary>
    /// The caption a frame's or page's own form carries, read from the form's property
    /// block. Null when it has none.
    /// </summary>
    private static string? OwnCaption(byte[] form, Encoding encoding)
    {
        var read = new Cursor(form);
        read.Skip(4);
        uint info = read.U32();
        int block = read.At;
        SkipEach(read, info, block, [
            (1, 4), (2, 4), (3, 4), (6, 4), (7, 1), (8, 1),
            (9, 1), (13, 4), (15, 2), (16, 1), (17, 1), (18, 4),
        ]);
        if (!Has(info, 19)) return null;
        (int Count, bool Compressed) caption = Count(read.Aligned(block, 4).U32());
        SkipEach(read, info, block, [(20, 2), (21, 2), (22, 4), (23, 1), (25, 1), (26, 4), (27, 4)]);
        read.Align(block, 4);
        // These eight-byte fields lie between the aligned block and the caption text.
        foreach (int bit in new[] { 10, 11, 12 })
            if (Has(info, bit)) read.Skip(8);
        string? text = Clean(read.Text(caption, encoding));
        return text is { Length: > 0 } ? text : null;
    }

    /// <summary>
    /// The sites a form's <c>f</c> stream lists. Each comes with its name, kind, id,
    /// position and the size of its data.
    /// </summary>
    private static List<Site> Sites(byte[] form, Encoding encoding)
    {
        var read = new Cursor(form);
        read.Skip(2);
        ushort headerSize = read.U16();
        int block = read.At;
        uint info = read.U32();
        foreach (int bit in new[] { 1, 2, 3 })
            if (Has(info, bit)) read.Skip(4);
        // This read happens only when bit 6 is set, because it consumes that optional field. Its
        // bit 15 marks a form of pages.
        bool pages = Has(info, 6) && Has(read.U32(), 15);
        // Jumps by the stated header size, so header fields not read above are passed over too.
        read.To(block + headerSize);

        if (Has(info, 15)) Picture(read);
        if (Has(info, 20)) Font(read);
        if (Has(info, 21)) Picture(read);

        if (!pages)
        {
            ushort count = read.U16();
            for (int index = 0; index < count; index++) { read.Skip(2); read.Skip(read.U16()); }
        }

        // A larger count is cut, so a bad count cannot drive an unbounded loop.
        int sites = (int)Math.Min(read.U32(), MaxControls);
        read.Skip(4);
        int siteDataStart = read.At;

        // A length byte with its top bit set stands for a run of sites and takes one more byte.
        // For example, 0x83 accounts for three sites. Math.Max makes every entry count for at
        // least one, so the walk ends within the site count.
        int entries = sites;
        while (entries > 0)
        {
            read.Skip(1);
            byte length = read.U8();
            if ((length & 0x80) != 0) { read.Skip(1); entries -= Math.Max(1, length & 0x7F); }
            else entries--;
        }
        read.Align(siteDataStart, 4);

        var result = new List<Site>(sites);
        for (int index = 0; index < sites; index++) result.Add(OneSite(read, encoding));
        return result;
    }

    /// <summary>
    /// One site's own record: its name, kind, id, position and the size of its data in the
    /// form's <c>o</c> stream.
    /// </summary>
    private static Site OneSite(Cursor read, Encoding encoding)
    {
        read.Skip(2);
        ushort length = read.U16();
        // Taken before the optional fields so that the jump at the end skips any this code does
        // not read.
        int next = read.At + length;
        uint info = read.U32();

        int at = read.At;
        (int Count, bool Compressed) nameCount = default, tagCount = default;
        int size = 0, kind = 0, id = 0;
        if (Has(info, 0)) nameCount = Count(read.Aligned(at, 4).U32());
        if (Has(info, 1)) tagCount = Count(read.Aligned(at, 4).U32());
        if (Has(info, 2)) id = read.Aligned(at, 4).I32();
        foreach (int bit in new[] { 3, 4 }) if (Has(info, bit)) read.Aligned(at, 4).Skip(4);
        // The clamp keeps the cast from turning a large count negative, so a size is never below
        // zero.
        if (Has(info, 5)) size = (int)Math.Min(read.Aligned(at, 4).U32(), int.MaxValue); // its data's size in the o stream
        if (Has(info, 6)) read.Aligned(at, 2).Skip(2);
        if (Has(info, 7)) kind = read.Aligned(at, 2).U16();
        if (Has(info, 9)) read.Aligned(at, 2).Skip(2);
        foreach (int bit in new[] { 11, 12, 13, 14 }) if (Has(info, bit)) read.Aligned(at, 4).Skip(4);

        read.Align(at, 4);
        int floats = read.At;
        string name = read.Text(nameCount, encoding);
        read.Align(floats, 4);
        read.Skip(tagCount.Count);

        read.Align(floats, 4);
        int left = 0, top = 0;
        // Without bit 8, the site sits at 0,0 for caption matching.
        if (Has(info, 8)) { left = read.I32(); top = read.I32(); }

        read.To(next);
        return new Site(name, kind, id, left, top, size);
    }

    /// <summary>
    /// A control's caption and its group name, read from its own data. A label carries a
    /// caption only. A text, list, combo, check, option or toggle control carries both.
    /// Any other kind carries neither.
    /// </summary>
    private static (string? Caption, string? Value) Caption(ReadOnlySpan<byte> data, int kind, Encoding encoding)
    {
        // Data shorter than its leading four bytes yields neither caption nor group.
        if (data.Length < 4) return default;
        // Copied because the cursor reads only whole arrays.
        var read = new Cursor(data.ToArray());
        read.Skip(4);
        if (kind == Label)
        {
            uint info = read.U32();
            int block = read.At;
            SkipEach(read, info, block, [(0, 4), (1, 4), (2, 4)]);
            if (!Has(info, 3)) return default;
            (int Count, bool Compressed) caption = Count(read.Aligned(block, 4).U32());
            SkipEach(read, info, block, [(4, 4), (6, 1), (7, 4), (8, 2), (9, 2), (10, 2), (11, 2), (12, 2)]);
            read.Align(block, 4);
            return (Clean(read.Text(caption, encoding)), null);
        }
        // Relies on the reported kinds TextBox through ToggleButton being consecutive numbers.
        if (kind is < TextBox or > ToggleButton) return default;

        // The low word comes first, so bit 32 of the mask is bit 0 of the second word.
        ulong mask = read.U32() | (ulong)read.U32() << 32;
        int start = read.At;
        SkipEach(read, mask, start, [
            (0, 4), (1, 4), (2, 4), (3, 4), (4, 1), (5, 1), (6, 1), (7, 1), (9, 2), (10, 4),
            (11, 2), (12, 2), (13, 2), (14, 2), (15, 2), (16, 1), (17, 1), (18, 1), (20, 1), (21, 1),
        ]);
        (int Count, bool Compressed) valueCount = default, captionCount = default, groupCount = default;
        if (Has(mask, 22)) valueCount = Count(read.Aligned(start, 4).U32());
        if (Has(mask, 23)) captionCount = Count(read.Aligned(start, 4).U32());
        SkipEach(read, mask, start, [(24, 4), (25, 4), (26, 4), (27, 2), (28, 2), (29, 2)]);
        if (Has(mask, 32)) groupCount = Count(read.Aligned(start, 4).U32());
        read.Align(start, 4);
        int strings = read.At;
        // An eight-byte field sits before the strings when bit 8 is set.
        if (Has(mask, 8)) read.Skip(8);
        read.Skip(valueCount.Count);
        read.Align(strings, 4);
        string text = Clean(read.Text(captionCount, encoding));
        read.Align(strings, 4);
        // The group name is returned uncleaned, since it is an identifier and not shown text.
        return (text, read.Text(groupCount, encoding));
    }

    /// <summary>
    /// <c>&amp;</c> marks the next character as a mnemonic and is cut. A doubled one is
    /// kept as a single <c>&amp;</c>. A trailing colon is cut as well.
    /// </summary>
    private static string Clean(string caption)
    {
        // Stands in for a doubled ampersand while single ones are removed. For example, "Save &&
        // &Quit:" becomes "Save & Quit".
        const char Keep = '\u0001';
        string text = caption.Replace("&&", $"{Keep}", StringComparison.Ordinal).Replace("&", string.Empty, StringComparison.Ordinal).Replace(Keep, '&').Trim();
        // The second trim removes a space left before a colon, as in "Name :".
        return text.TrimEnd(':').Trim();
    }

    /// <summary>
    /// Walks each bit that is set, in the listed order. Each field is first padded to its
    /// own width from the block's start.
    /// </summary>
    private static void SkipEach(Cursor read, ulong mask, int block, (int Bit, int Width)[] fields)
    {
        foreach ((int bit, int width) in fields)
            if (Has(mask, bit)) read.Aligned(block, width).Skip(width);
    }

    private static void Picture(Cursor read)
    {
        read.Skip(16);
        // A mismatch abandons the form, since the picture's length cannot be trusted.
        if (read.U32() != 0x0000746C) throw new InvalidDataException("a form picture has no StdPicture preamble");
        read.Skip((int)Math.Min(read.U32(), int.MaxValue));
    }

    /// <summary>
    /// The two font formats are told apart by their leading identifier. Each one stores
    /// its name's length differently.
    /// </summary>
    private static void Font(Cursor read)
    {
        bool legacy = read.U32() == 0x0BE35203; // StdFont
        read.Skip(12);
        if (legacy)
        {
            read.Skip(10);
            read.Skip(read.U8());
        }
        else
        {
            read.Skip(2);
            read.Skip(read.U16());
        }
    }

    private static bool Has(ulong mask, int bit) => ((mask >> bit) & 1) != 0;

    /// <summary>
    /// The low 31 bits are a byte count. The top bit marks text in the project's code page rather
    /// than UTF-16. For example, 0x80000005 is five code-page bytes.
    /// </summary>
    private static (int Count, bool Compressed) Count(uint value) =>
        ((int)(value & 0x7FFFFFFF), (value & 0x80000000) != 0);

    /// <summary>
    /// A cursor over a stream's bytes that refuses to read past them. Every count here is
    /// the writer's own say-so, and a short file reads as a count past the end.
    /// </summary>
    private sealed class Cursor(byte[] bytes)
    {
        public int At { get; private set; }

        /// <summary>
        /// Added as long so that a huge count fails the range check instead of wrapping.
        /// </summary>
        public void Skip(int count) => To((long)At + count);

        public void To(long at)
        {
            // A position outside the data is a malformed form, and the caller degrades to
            // no captions on it.
            if (at < 0 || at > bytes.Length) throw new InvalidDataException("a form's data runs past its end");
            At = (int)at;
        }

        /// <summary>
        /// Moves to the next offset from <paramref name="from"/> that is a multiple of
        /// <paramref name="size"/>.
        /// </summary>
        public void Align(int from, int size)
        {
            // For example, six bytes past from with a size of 4 leaves a slack of 2, and two bytes
            // are skipped.
            int slack = (At - from) % size;
            if (slack != 0) Skip(size - slack);
        }

        /// <summary>
        /// Aligns as <see cref="Align"/> does and returns the cursor. The read that follows
        /// then starts at the aligned offset.
        /// </summary>
        public Cursor Aligned(int from, int size)
        {
            Align(from, size);
            return this;
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            int start = At;
            Skip(count);
            return bytes.AsSpan(start, count);
        }

        public byte U8() => Take(1)[0];
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        public string Text((int Count, bool Compressed) count, Encoding encoding)
        {
            // A zero count reads nothing and yields an empty string.
            if (count.Count == 0) return string.Empty;
            return (count.Compressed ? encoding : Encoding.Unicode).GetString(Take(count.Count));
        }
    }
}
