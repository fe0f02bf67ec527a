using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Runner.Controllers;

/// <summary>
/// Source-generated regexes for the structural helper predicates in
/// <see cref="AutomationController"/>.
/// </summary>
public partial class AutomationController
{
    /// <summary>Whole-line match for the three Selection.TypeText shapes.</summary>
    [GeneratedRegex(@"^(?:Selection)?\.TypeText\s*\(?\s*(?:Text\s*:=\s*)?(.+?)\)?$", RegexOptions.IgnoreCase, 250)]
    internal static partial Regex SelectionTypeTextRegex();

    /// <summary>Matches Frame1, Frame12, fra3 etc.</summary>
    [GeneratedRegex(@"^(?:frame|fra)\d*$", RegexOptions.IgnoreCase, 250)]
    internal static partial Regex FrameNameRegex();

    /// <summary>
    /// Detects a one-liner Replacement assignment (<c>X.Replacement.Text = Y</c>).
    /// </summary>
    [GeneratedRegex(@"^(?:[\w.()""]*)?\.Replacement\.Text\s*=\s*(.+)$", RegexOptions.IgnoreCase, 250)]
    internal static partial Regex ReplacementTextRegex();

    /// <summary>Matches a FormFields("name").Result= statement.</summary>
    [GeneratedRegex(@"FormFields\s*\(\s*""([^""]+)""\s*\)\.Result\s*=", RegexOptions.IgnoreCase, 250)]
    internal static partial Regex FormFieldsResultRegex();

    /// <summary>Unifies the three auto-text/building-block helpers we recognise.</summary>
    [GeneratedRegex(
        @"AutoTextEntries\s*\(\s*""([^""]+)""\s*\)\.Insert"
        + "|BuildingBlockEntries" + @"\s*\(\s*""([^""]+)"""
        + "|BuildingBlocks" + @"\s*\(\s*""([^""]+)""\s*\)\.Insert",
        RegexOptions.IgnoreCase, 250)]
    internal static partial Regex AutoTextInsertRegex();

    /// <summary>
    /// Tests whether the candidate text contains an InsertFile call.
    /// </summary>
    [GeneratedRegex(@"\bInsertFile\b", RegexOptions.IgnoreCase, 250)]
    internal static partial Regex InsertFileRegex();
}
