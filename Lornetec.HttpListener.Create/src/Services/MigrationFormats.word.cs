/*
 * Source-generated, case-insensitive regex that counts rule openings: [[ followed by if:, else or
 * end if, with spaces allowed between.
 */
using Lornetec.HttpListener.Create.Configuration;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

public static partial class MigrationFormats
{
    [GeneratedRegex(@"\[\[\s*(?:if\s*:|else\b|end\s*if)", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ExariRule();
}
