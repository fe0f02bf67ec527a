/*
 * Builds and resolves Word reference fields that point at generated bookmarks around clause
 * paragraphs. Bookmark turns a clause identifier into a prefixed, hashed bookmark name, and
 * Instruction and Field write a REF field for that name. Find locates such fields in a story, both
 * as simple fields and as begin–separate–end run sequences, and wraps each in delegates that can
 * rewrite it later. Apply ties these together on the main body: it finds the references, bookmarks
 * the first paragraph of each tagged content control under its identifier and its position, and
 * reads the numbering labels. It then either refreshes each field's shown result or replaces the
 * field with plain text when its bookmark has no anchor.
 */
using System.Text;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Where a clause's assembled text goes: wherever its own clause reference field sits,
/// whatever paragraph that is in, and for as long as the clause stays.
/// </summary>
/// <remarks>
/// A Word field says where its value comes from, not where its value came from. The source
/// document can delete or move any clause, and a field that points at it takes text that is no
/// longer there with it. So the assembly bookmarks the block instead: the clause's identifier
/// becomes the bookmark's name, clause text is pasted in between, and the reference field asks
/// for that name. The field shows the text until somebody presses F9.
/// </remarks>
public static class ClauseReferences
{
    /// <summary>
    /// Distinctive enough that a user's own bookmark cannot collide, and the reason a
    /// stranger's own <c>REF x \r</c> can be told apart from the ones this service wrote.
    /// </summary>
    public const string Prefix = "_dcc_";

    public const string OwnersMark = "ref:";

    /// <summary>
    /// The bookmark a clause assembles under. From the identifier, not the label, because the
    /// label can change without the clause's readers noticing — they look the clause up by what
    /// the document says it is.
    /// </summary>
    /// <remarks>
    /// Hashing rather than trimming, so that two clauses whose identifiers share their first
    /// twenty-six ASCII letters and digits do not end up pointing at the same bookmark and each
    /// finding the other's text.
    /// </remarks>
    public static string Bookmark(string clauseId)
    {
        // Every character outside ASCII letters and digits becomes an underscore, so "4.2 Fees"
        // gives "4_2_Fees"; the untouched identifier, not this cleaned form, is what gets hashed
        // below.
        var safe = new string( [.. clauseId.Select(character => char.IsAsciiLetterOrDigit( character) ? character : '_')]);
        // Capped at 26 so the whole name stays within 40 characters: five for the prefix, up to
        // 26, one underscore and eight hex digits.
        if (
            safe.Length
            >
            26
        )
        {
            safe =
                safe[
                    ..26
                ];
        }
        // The first eight lowercase hex digits of the SHA-256 of the UTF-8 identifier, so "a.b"
        // and "a-b", which both clean to "a_b", still get different suffixes unless their hashes
        // share those digits.
        var hash =
            Convert
                .ToHexStringLower(
                    System
                        .Security
                        .Cryptography
                        .SHA256
                        .HashData(
                            Encoding.UTF8.GetBytes(
                                clauseId
                            )
                        )
                )
                [..8];

        // "4.2 Fees" yields "_dcc_4_2_Fees_" followed by the eight hex digits. The same identifier
        // always maps to the same name, which is how Apply matches fields written earlier to the
        // anchors it creates.
        return $"{Prefix}{safe}_{hash}";
    }

    /// <summary>The instruction of a reference field to the clause's bookmark.</summary>
    public static string Instruction(string clauseId) => $" REF {Bookmark(clauseId)} \\r \\h ";

    /// <summary>
    /// Shown where a clause cannot be assembled, so nothing is silent.
    /// </summary>
    public static string NotIncluded(string clauseName) =>
        "[" + clauseName + ": not included]"
    ;

    /// <summary>
    /// A complete reference field — begin, instruction, separator, result, end — as runs, each
    /// carrying a copy of <paramref name="formatting"/>.
    /// </summary>
    /// <remarks>
    /// The pasted copy is cosmetic: updating fields on open replaces it with what the bookmark
    /// holds at that moment.
    /// </remarks>
    public static IReadOnlyList<
        Run
    > Field(
        string clauseId,
        string result,
        RunProperties? formatting = null
    )
    {
        // Wraps one element in a fresh run; the formatting is deep-cloned for every run because a
        // single element instance can have only one parent.
        Run make(
            OpenXmlElement content
        )
        {
            var run = new Run();

            if (formatting is not null)
            {
                run.Append(
                    formatting
                        .CloneNode(
                            true
                        )
                );
            }

            run.Append(
                content
            );

            return run;
        }

        // Order matters: begin, code, separate, result, end. The result text is what shows until
        // fields are updated, and the code keeps its spaces so the instruction stays " REF name \r
        // \h ".
        return [
            make(
                new FieldChar {
                    FieldCharType = FieldCharValues.Begin
                }
            ),
            make(
                new FieldCode(
                        Instruction(
                            clauseId
                        )
                    )
                {
                    Space = SpaceProcessingModeValues.Preserve
                }
            ),
            make(
                new FieldChar {
                    FieldCharType = FieldCharValues.Separate
                }
            ),
            make(
                new Text(
                        result
                    )
                {
                    Space = SpaceProcessingModeValues.Preserve
                }
            ),
            make(
                new FieldChar {
                    FieldCharType = FieldCharValues.End
                }
            )
        ];
    }

    /// <summary>
    /// Every reference field in a part, in the order a reader meets them.
    /// </summary>
    /// <remarks>
    /// Two spellings: a <c>REF</c> as one element, and the <c>begin</c>…<c>end</c> runs with
    /// anything in between. A beginning with no end inside the story is never reported.
    /// </remarks>
    public static IReadOnlyList<
        FoundReference
    > Find(
        OpenXmlElement story,
        bool inBody
    )
    {
        // Simple fields are collected first and complex fields after them. Complex fields enter in
        // the order their end runs are reached, so an inner field comes before the field that
        // contains it.
        var found = new List<
            FoundReference
        >();

        // ToList snapshots the fields present now; the delegates built here only run after Find
        // has returned.
        foreach (
            var simple in story
                .Descendants<
                    SimpleField
                >(
                )
                .ToList(
                )
        )
        {
            // Null unless the instruction is a REF whose bookmark starts with Prefix, so a user's
            // own REF fields and all other field types are skipped.
            var target = BookmarkOf(
                simple
                    .Instruction
                    ?.Value
            );

            if (
                target is null
            )
            {
                continue;
            }

            // InBody is true only when the caller marks the story as the body and the field does
            // not sit inside text box content.
            found.Add(
                new FoundReference
                {
                    Bookmark = target,
                    InBody = inBody
                        && !simple
                            .Ancestors<
                                TextBoxContent
                            >(
                            )
                            .Any(
                            ),
                    ShowResult = text =>
                    {
                        // The first run properties inside the field are cloned before its runs are
                        // removed, so the new text keeps the old look; when there are none, the
                        // new run is plain.
                        var formatting = simple
                            .Descendants<
                                RunProperties
                            >(
                            )
                            .FirstOrDefault(
                            )
                            ?.CloneNode(
                                true
                            );

                        simple
                            .RemoveAllChildren<
                                Run
                            >(
                            );

                        simple
                            .Append(
                                TextRun(
                                    text,
                                    formatting as RunProperties
                                )
                            );
                    },
                    ReplaceWithText = text =>
                    {
                        // A plain text run takes the field's place and the field itself is
                        // removed, so the reference becomes fixed text that updating fields will
                        // not change.
                        simple
                            .InsertBeforeSelf(
                                TextRun(
                                    text,
                                    simple
                                        .Descendants<
                                            RunProperties
                                        >(
                                        )
                                        .FirstOrDefault(
                                        )
                                        ?.CloneNode(
                                            true
                                        )
                                    as RunProperties
                                )
                            );

                        simple
                            .Remove(
                            );
                    }
                }
            );
        }

        // A stack because fields nest: a begin pushes, an end pops the innermost open field, and a
        // separator or end with nothing open is ignored.
        var open = new Stack<
            OpenField
        >(
        );

        // Runs are taken in document order across paragraphs, so a field whose runs span several
        // paragraphs is still tracked as one.
        foreach (
            var run in story
                .Descendants<
                    Run
                >(
                )
                .ToList(
                )
        )
        {
            // Every open field records this run before its kind is examined. As a result, a
            // field's own end run is recorded before the pop, and a nested field's begin run is
            // recorded in the fields around it. ReplaceWithText depends on this list to delete a
            // whole field.
            foreach (
                var field in open
            )
            {
                field
                    .Runs
                    .Add(
                        run
                    );
            }

            // Only the run's first field character counts; a run without one yields null and falls
            // to the default case.
            var kind = run
                .GetFirstChild<
                    FieldChar
                >(
                )
                ?.FieldCharType
                ?.Value;

            switch (
                kind
            )
            {
                case var _ when kind == FieldCharValues.Begin:
                    open.Push(
                        new OpenField(
                            run
                        )
                    );
                    break;
                // Marks the innermost open field as having a result part; from here on its
                // ordinary runs count as shown text, not as code.
                case var _ when kind == FieldCharValues.Separate:
                    if (
                        open.Count
                        > 0
                    )
                    {
                        open
                            .Peek(
                            )
                            .Separated = true;
                    }
                    break;
                // An end with nothing open, for instance one whose begin lies outside this story,
                // is dropped.
                case var _ when kind == FieldCharValues.End:
                    if (
                        open.Count
                        == 0
                    )
                    {
                        break;
                    }
                    var closing = open
                        .Pop(
                        );
                    // The popped field's gathered code, such as " REF _dcc_4_2_Fees_… \r \h ",
                    // resolves to its bookmark name; any other instruction gives null and the
                    // field is not reported.
                    var target = BookmarkOf(
                        closing
                            .Code
                            .ToString(
                            )
                    );

                    if (
                        target is not null
                    )
                    {
                        // InBody is judged at the end run, so a field whose end lies inside a text
                        // box counts as outside the body.
                        found.Add(
                            Complex(
                                target,
                                inBody
                                    &&
                                    !run
                                        .Ancestors<
                                            TextBoxContent
                                        >(
                                        )
                                        .Any(
                                        ),
                                closing,
                                run
                            )
                        );
                    }
                    break;
                default:
                    if (
                        open.Count
                        > 0
                    )
                    {
                        var field = open
                            .Peek(
                            );

                        if (
                            field.Separated
                        )
                        {
                            // Shown runs are recorded only while this field is the sole open one.
                            // Runs belonging to a field nested inside another are therefore added
                            // to no Result, while the outer field's own later result runs still
                            // are.
                            if (
                                open.Count
                                == 1
                            )
                            {
                                field
                                    .Result
                                    .Add(
                                        run
                                    );
                            }
                            break;
                        }

                        // Before the separator, only FieldCode text is added, and only to the
                        // innermost open field, so a nested field's instruction never mixes into
                        // its parent's code.
                        foreach (
                            var code in run.Elements<
                                FieldCode
                            >(
                            )
                        )
                        {
                            field
                                .Code
                                .Append(
                                    code
                                        .Text
                                );
                        }
                    }
                    break;
            }
        }

        return found;
    }

    /// <summary>
    /// State of one complex field while Find walks its runs. Runs holds everything from its begin
    /// to its end, Result holds only the top-level shown runs, and Code holds the concatenated
    /// instruction.
    /// </summary>
    private sealed class OpenField(
        Run begin
    )
    {
        public Run Begin => begin;

        public StringBuilder Code { get; } = new();

        /// <summary>What the document currently shows, between the separator and the end.</summary>
        public List<
            Run
        > Result { get; } = [
        ];

        /// <summary>
        /// Starts with the begin run because the walk adds each run to the already open fields
        /// before pushing the field that this run begins.
        /// </summary>
        public List<
            Run
        > Runs { get; } = [
            begin
        ];

        /// <summary>
        /// Set by the separator; a field that ends without one has an empty Result, and ShowResult
        /// then inserts a separator itself.
        /// </summary>
        public bool Separated { get; set; }
    }

    /// <summary>
    /// Builds the two rewrites for a complex field; both act on the run objects that Find recorded,
    /// not on a fresh search of the document.
    /// </summary>
    private static FoundReference Complex(
        string name,
        bool inBody,
        OpenField field,
        Run end
    ) =>
        new FoundReference
        {
            Bookmark = name,
            InBody = inBody,
            ShowResult = text =>
            {
                // Formatting comes from the first shown run, or from the begin run when there is
                // no result, and is cloned so the removed run's properties are not reused.
                var formatting = (
                        field
                            .Result
                            .FirstOrDefault(
                            )
                        ??
                        field
                            .Begin
                    )
                    .RunProperties
                    ?.CloneNode(
                        true
                    )
                    as RunProperties;

                // Old result runs are removed and the new text goes directly before the end run,
                // which leaves begin, code and any separator in place.
                foreach (
                    var run in field
                        .Result
                )
                {
                    run
                        .Remove(
                        );
                }

                var pasted = TextRun(
                    text,
                    formatting
                );

                end
                    .InsertBeforeSelf(
                        pasted
                    );

                // With no separate mark, the pasted run would sit among the code, so a separator
                // run is inserted before it to make the text the field's result.
                if (
                    !field
                        .Separated
                )
                {
                    pasted
                        .InsertBeforeSelf(
                            new Run(
                                new FieldChar {
                                    FieldCharType = FieldCharValues.Separate
                                }
                            )
                        );
                }
            },
            ReplaceWithText = text =>
            {
                // Same formatting choice as ShowResult: first shown run, else the begin run.
                var formatting = (
                        field
                            .Result
                            .FirstOrDefault(
                            )
                        ??
                        field
                            .Begin
                    )
                    .RunProperties
                    ?.CloneNode(
                        true
                    )
                    as RunProperties;

                // The text goes in front of the begin run first, while that run is still in the
                // tree to anchor the insertion.
                field
                    .Begin
                    .InsertBeforeSelf(
                        TextRun(
                            text,
                            formatting
                        )
                    );

                // Removes every recorded run from begin through end, nested fields included,
                // leaving only the inserted text.
                foreach (
                    var run in field
                        .Runs
                )
                {
                    run
                        .Remove(
                        );
                }
            }
        };

    /// <summary>
    /// The properties are appended as given, without cloning, so every caller passes a clone; they
    /// come before the text as run content requires.
    /// </summary>
    private static Run TextRun(
        string text,
        RunProperties? formatting
    )
    {
        var run = new Run();

        if (
            formatting is not null
        )
        {
            run.Append(
                formatting
            );
        }

        run.Append(
            new Text(
                    text
                )
                {
                    Space = SpaceProcessingModeValues.Preserve
                }
        );

        return run;
    }

    private static string? BookmarkOf(
        string? instruction
    )
    {
        // A null instruction splits to nothing. " REF _dcc_x \r \h " gives REF, _dcc_x, \r and \h;
        // the keyword is matched ignoring case, while the name must begin with Prefix exactly.
        var parts = (
                instruction ?? ""
            )
            .Split(
                ' ',
                StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries
            );

        if (
            parts.Length < 2
            ||
            !parts[
                0
            ].Equals(
                "REF",
                StringComparison.OrdinalIgnoreCase
            )
            ||
            !parts[
                1
            ].StartsWith(
                Prefix,
                StringComparison.Ordinal
            )
        )
        {
            return null;
        }

        return parts[
            1
        ];
    }

    /// <summary>
    /// Resolves every reference field in the body against the clauses that were kept.
    /// </summary>
    /// <remarks>
    /// Only the body.
    /// </remarks>
    public static void Apply(
        WordprocessingDocument document,
        IReadOnlyDictionary<
            string,
            string
        > clauses,
        Func<
            string,
            string?
        > positionOf
    )
    {
        // A document without a main part, document or body is left as it is.
        var body = document
            .MainDocumentPart
            ?.Document
            ?.Body;

        if (
            body is null
        )
        {
            return;
        }

        var references = Find(
                body,
                true
            );

        // With no references nothing would use the bookmarks, so none are added and the body stays
        // untouched.
        if (
            references.Count
            == 0
        )
        {
            return;
        }

        /*
         * After the highest bookmark id already present, which is not necessarily what the last
         * element says — an id is whatever it was when it was written.
         */
        var nextId = body
                .Descendants<
                    BookmarkStart
                >(
                )
                .Select(
                    start => int.TryParse(
                            start
                                .Id
                                ?.Value,
                            out var number
                        )
                        ?
                        number
                        :
                        0
                )
                .DefaultIfEmpty(
                    0
                )
                .Max(
                )
            + 1;

        // Maps each bookmark name to the paragraph it covers; ordinal keys, because names are
        // compared exactly.
        var anchors = new Dictionary<
            string,
            Paragraph
        >(
            StringComparer.Ordinal
        );

        // Descendants yields nested content controls as well, outer ones first; a control whose
        // tag does not parse to a clause identifier is skipped.
        foreach (
            var block in body
                .Descendants<
                    SdtBlock
                >(
                )
        )
        {
            /*
             * Identifier first, then position.
             */
            var id = ClauseTag
                .Parse(
                    DocumentAssembly
                        .TagOf(
                            block
                        )
                )
                ?.Id;

            if (
                id is null
            )
            {
                continue;
            }

            // Only the control's first paragraph is bookmarked, so a reference resolves to that
            // paragraph's label or text rather than the whole clause.
            var paragraph = block
                .Descendants<
                    Paragraph
                >(
                )
                .FirstOrDefault(
                );

            if (
                paragraph is null
            )
            {
                continue;
            }

            // Each clause is anchored twice, under its identifier and under the name positionOf
            // returns for it, so fields written against either resolve; a null position adds
            // nothing.
            foreach (
                var name in new[] {
                    id,
                    positionOf(
                            id
                        ) is { } position
                        ?
                        position
                        :
                        null
                }
            )
            {
                if (
                    name is null
                )
                {
                    continue;
                }

                var bookmark = Bookmark(
                    name
                );

                // TryAdd keeps the first paragraph seen for a name, so a later block producing the
                // same name does not move an existing anchor.
                anchors.TryAdd(
                    bookmark,
                    paragraph
                );

                // A paragraph whose top-level children already include a start with this name is
                // not marked again, so a second run of Apply adds no duplicate there.
                if (
                    paragraph
                        .Elements<
                            BookmarkStart
                        >(
                        )
                        .Any(
                            start => start
                                .Name
                                ?.Value
                            ==
                            bookmark
                        )
                )
                {
                    continue;
                }

                /*
                 * Start and end share one id.
                 */
                var bookmarkId = (
                    nextId++
                ).ToString(
                    System.Globalization.CultureInfo.InvariantCulture
                );

                // Start and end enclose every child after the properties, so the bookmark spans
                // the whole paragraph.
                var start = new BookmarkStart {
                    Id = bookmarkId,
                    Name = bookmark
                };

                /*
                 * After the paragraph's properties, which have to come first.
                 */
                var mark = paragraph
                    .ParagraphProperties;

                if (
                    mark
                    is
                    not
                    null
                )
                {
                    mark
                        .InsertAfterSelf(
                            start
                        );
                }
                else
                {
                    // With no paragraph properties, the start simply becomes the first child.
                    paragraph
                        .PrependChild(
                            start
                        );
                }

                // The end goes after everything already in the paragraph and carries the start's
                // id, which pairs the two.
                paragraph
                    .Append(
                        new BookmarkEnd {
                            Id = bookmarkId
                        }
                    );
            }
        }

        /*
         * Read before anything is pasted.
         */
        var labels = WordNumbering
            .Of(
                document
            )
            .Labels(
                body
            );

        // Clause keys become bookmark names so they can be matched against references;
        // ToDictionary throws if two keys produce the same name.
        var wanted = clauses.ToDictionary(
            pair => Bookmark(
                pair.Key
            ),
            pair => pair.Value,
            StringComparer.Ordinal
        );

        // The anchors are all built before any rewrite, so the order in which references are
        // processed does not change which ones resolve.
        foreach (
            var reference in references
        )
        {
            // A non-empty numbering label for the anchor paragraph comes first; after it comes the
            // value held for the bookmark in clauses, and last the paragraph's own text. A
            // numbered clause therefore shows its number even when its text is known.
            if (
                anchors.TryGetValue(
                    reference.Bookmark,
                    out var anchor
                )
            )
            {
                /*
                 * The number the document's numbering gives the clause, where it has one.
                 */
                reference
                    .ShowResult(
                        labels.GetValueOrDefault(
                                anchor
                            )
                            is
                            { Length: > 0 }
                            computed
                            ?
                            computed
                            :
                            wanted.GetValueOrDefault(
                                    reference
                                        .Bookmark
                                )
                            ??
                            anchor
                                .InnerText
                    );
            }
            else
            {
                // No anchor means no kept, tagged block produced this bookmark. The field becomes
                // fixed text built from the value held in clauses, or "[clause: not included]"
                // when there is none.
                reference
                    .ReplaceWithText(
                        NotIncluded(
                            wanted.GetValueOrDefault(
                                    reference
                                        .Bookmark
                                )
                                ??
                                "clause"
                        )
                    );
            }
        }
    }
}
