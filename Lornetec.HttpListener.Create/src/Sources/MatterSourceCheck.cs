namespace Lornetec.HttpListener.Create.Sources
{
    /// <summary>
    /// What a set of source rows would become before anything is indexed: the
    /// matters, which numbers are named by workspace, which numbers stand for
    /// more than one row, which fields came out mostly empty, and what the
    /// first row reads as.
    /// </summary>
    /// <param name="Rows">Every row that became a matter, with how many other rows share its number.</param>
    public sealed record MatterSourceCheck(
        IReadOnlyList<MatterRecord> Matters,
        IReadOnlySet<string> NamedByWorkspace,
        IReadOnlyList<SharedNumber> Shared,
        int SharedTotal,
        IReadOnlyList<EmptyField> MostlyEmpty,
        MatterExample? Example,
        IReadOnlyList<CheckedRow> Rows)
    {
        private const int EmptyFrom = 4;
        /// <summary>
        /// At most three shared numbers are listed, largest first, with ties kept in the order they
        /// first appear. SharedTotal still counts the rows of every shared number.
        /// </summary>
        private const int SharedListed = 3;

        /// <summary>
        /// Fields a matter does not need a value for, so most of them being empty
        /// says nothing about the mapping.
        /// </summary>
        private static readonly HashSet<string> Quiet = new(["number", "folder", "connection"]);

        /// <param name="byWorkspace">
        /// Whether the sample takes its name from the row's own name field rather
        /// than from the matter's number.
        /// </param>
        public static MatterSourceCheck Of(
            IReadOnlyList<SourceRow> rows,
            MatterFieldMap map,
            IReadOnlyCollection<string> targets,
            MatterRowContext context,
            bool byWorkspace)
        {
            // Rows the map turns into no matter are dropped here and count nowhere below,
            // including in Rows and the empty-field totals.
            var mapped = rows
                .Select(row => (Row: row, Matter: map.ToMatter(row, context)))
                .Where(pair => pair.Matter is not null)
                .ToList();

            // Numbers are compared ignoring case, so "a-1" and "A-1" count as one shared number.
            var groups = mapped
                .GroupBy(pair => pair.Matter!.Number, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var sizes = groups.ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

            var shared = groups
                .Where(group => group.Count() > 1)
                .OrderByDescending(group => group.Count())
                .ToList();
            // One matter per number, taken from its first row. The later rows sharing that number
            // still appear in Rows.
            var matters = groups.Select(group => group.First().Matter!).ToList();

            // A number is listed if any of its rows was named by workspace, even when the row kept
            // in Matters was not.
            var namedByWorkspace = mapped
                .Where(pair => pair.Matter!.NamedByWorkspace == true)
                .Select(pair => pair.Matter!.Number)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            List<EmptyField> mostlyEmpty;
            if (mapped.Count < EmptyFrom)
            {
                // Too few rows to call a column mostly empty.
                mostlyEmpty = [];
            }
            else
            {
                mostlyEmpty = targets
                    .Where(target => !Quiet.Contains(target))
                    .Select(target => new EmptyField(
                        target,
                        mapped.Count(pair => map.Read(pair.Row, target).Length == 0),
                        mapped.Count))
                    .Where(field => field.Empty * 2 > field.Of)
                    .ToList();
            }

            var first = mapped.FirstOrDefault();
            // When no row mapped, first is the default pair, so its Matter is null and there is no
            // example.
            var example = first.Matter is null
                ? null
                : new MatterExample(
                    byWorkspace && SourceValue.Text(first.Row.Fields.GetValueOrDefault("name")) is { Length: > 0 } name
                        ? name
                        : first.Matter.Number,
                    targets.ToDictionary(target => target, target => map.Read(first.Row, target), StringComparer.Ordinal));

            return new MatterSourceCheck(
                matters,
                namedByWorkspace,
                [.. shared.Take(SharedListed).Select(group => new SharedNumber(group.Key, group.Count()))],
                shared.Sum(group => group.Count()),
                mostlyEmpty,
                example,
                [.. mapped
                        .Select(pair => new CheckedRow(pair.Row, pair.Matter!, sizes[pair.Matter!.Number] - 1))]);
        }
    }

    /// <summary>One row, what it becomes, and how many other rows share its number.</summary>
    public sealed record CheckedRow(SourceRow Row, MatterRecord Matter, int SameNumber);

    /// <summary>One number standing for this many rows.</summary>
    public sealed record SharedNumber(string Number, int Rows);
}
