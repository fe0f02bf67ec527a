using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>
    /// What a firm settles once about how its templates read: the Word style
    /// names a guidance note is published in, and the marks around a placeholder.
    /// </summary>
    public sealed record DraftingAids
    {
        public const string File = "drafting-aids.json";

        public static readonly DraftingAids Default = new()
        {
            GuidanceStyles =
            [
                "Guidance", "GuidanceNote", "DraftingNote", "DraftingNotes", "NoteToDrafter",
                "Comment", "Comment1", "Comment2", "Comment3", "Issues",
            ],
            Placeholders = [new PlaceholderMarks("#[", "]#")],
        };

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading. Parse and ToJson share
        /// these options, so the written file reads back.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public IReadOnlyList<string> GuidanceStyles { get; init; } = Array.Empty<string>();
        public IReadOnlyList<PlaceholderMarks> Placeholders { get; init; } = Array.Empty<PlaceholderMarks>();

        /// <summary>
        /// Compared with the name folded down, because Word names are spelled
        /// inconsistently.
        /// </summary>
        public bool IsGuidance(string styleId, string styleName)
        {
            var id = Squash(styleId);
            var name = Squash(styleName);
            // The Length check keeps a style made only of punctuation, which squashes to empty,
            // from matching an empty or null id or name.
            return GuidanceStyles.Select(Squash).Any(style => style.Length > 0 && (style == id || style == name));
        }

        public static DraftingAids Load(string path)
        {
            // A null path or a missing file gives the defaults without any read being attempted.
            if (path is null || !System.IO.File.Exists(path)) return Default;
            try { return Parse(AtomicFile.ReadAllText(path)) ?? Default; }
            // Mid-rename or locked: fall back to the defaults rather than crash.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Default; }
        }

        /// <summary>
        /// Null for a file that does not parse, so the caller keeps its last good copy.
        /// </summary>
        public static DraftingAids Parse(string json)
        {
            // A JSON literal null deserializes to null, and Usable then gives the defaults. Only
            // malformed JSON returns null.
            try { return Usable(JsonSerializer.Deserialize<DraftingAids>(json, Json)); }
            catch (JsonException) { return null; }
        }

        public string ToJson() => JsonSerializer.Serialize(this, Json);

        /// <summary>A pair with whitespace inside it is not a placeholder, so it is rejected here and nowhere else.</summary>
        public static bool IsUsable(PlaceholderMarks marks) =>
            marks is not null
            && !string.IsNullOrEmpty(marks.Open) && !string.IsNullOrEmpty(marks.Close)
            && !marks.Open.Any(char.IsWhiteSpace) && !marks.Close.Any(char.IsWhiteSpace);

        /// <summary>
        /// Each list falls back on its own. A file with styles but only unusable marks, such as "{
        /// " and "}", keeps its styles and gets the #[ ]# pair.
        /// </summary>
        public static DraftingAids Usable(DraftingAids read) => new()
        {
            GuidanceStyles = read?.GuidanceStyles is { Count: > 0 } styles ? styles : Default.GuidanceStyles,
            Placeholders = (read?.Placeholders ?? Array.Empty<PlaceholderMarks>()).Where(IsUsable).ToList() is { Count: > 0 } marks ? marks : Default.Placeholders,
        };

        /// <summary>"Level 1 Heading " and "level1heading" are one style for comparison.</summary>
        private static string Squash(string text) => text is null ? string.Empty : new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
