/*
 * Source-generated regexes for the Word text tests: bracketed runs of 2 to 120 characters, four or
 * more underscores or six or more dots, and braced names.
 */
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

public static partial class MigrationFormats
{
    [GeneratedRegex(@"\[[^\[\]\r\n]{2,120}\]")]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"_{4,}|\.{6,}")]
    private static partial Regex Blank();

    [GeneratedRegex(@"\{[A-Za-z][\w ]{0,60}\}")]
    private static partial Regex Braced();
}
