using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A laid line, as returned by assembly's <c>Lines</c>: the page it
/// landed on, where its characters begin, its top edge, and its
/// original (unaligned) columns — one left and one right x per
/// character of the line.
/// </summary>
public sealed record LaidLine(int Page, int Start, double Y, double Height,
    IReadOnlyList<double> Lefts, IReadOnlyList<double> Rights);

/// <summary>
/// A laid page, as returned by assembly's <c>Pages</c>: its number,
/// its size in PDF points, and its markup as an SVG string.
/// </summary>
public sealed record LaidPage(int Number, double Width, double Height, string Svg);

/// <summary>
/// A laid reference, as returned by assembly's <c>Marks</c>: its
/// kind ("number" or "item"), the identifier it names, which
/// identifier the line carries (for an item the identifier itself;
/// for a number the parent it hangs off), and the boxes its glyphs
/// occupy on the pages — split wherever a mark spans a page break.
/// </summary>
public sealed record LaidMark(string Kind, string Id, string Item,
    IReadOnlyList<MarkBox> Boxes, string? Words = null);

/// <summary>
/// One piece of a laid mark's bounding box: the page it is on, and
/// its position and size in PDF points, the origin at the page's
/// bottom-left.
/// </summary>
public sealed record MarkBox(int Page, double X, double Y,
    double Width, double Height);
