using System.Text.Json.Serialization;
using Int = System.Int32;
using Str = System.String;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// How one calculated value is computed from other fields' answers: sums, GST, date shifts,
/// products, differences, joins, counts and formatting.
/// </summary>
public sealed class TemplateCompute
{
    /// <summary>
    /// Spellings as written in the seed. Units lists all five, so a new unit belongs in both
    /// places.
    /// </summary>
    public const Str Days = "days";

    public const Str BusinessDays = "businessDays";

    public const Str Weeks = "weeks";

    public const Str Months = "months";

    public const Str Years = "years";

    /// <summary>
    /// The units a date shift may be given in.
    /// </summary>
    public static readonly IReadOnlyList<Str> Units = [Days, BusinessDays, Weeks, Months, Years];

    public IReadOnlyList<Str>? Sum { get; init; }

    public Str? Gst { get; init; }
    public Decimal? Rate { get; init; }

    /// <summary>
    /// The id of the date the value is shifted from.
    /// </summary>
    public Str? Date { get; init; }

    /// <summary>
    /// Add &lt; 0 is false for a null Add, so only an actual negative shift makes IsCountOrFormat
    /// true.
    /// </summary>
    public Int? Add { get; init; }

    /// <summary>
    /// One of the Units above; nothing in this class checks it.
    /// </summary>
    public Str? Unit { get; init; }

    public Str? AddPeriod { get; init; }

    /// <summary>
    /// Whether the result is the day before the shifted date.
    /// </summary>
    public bool DayBefore { get; init; }

    public IReadOnlyList<Str>? YearsBetween { get; init; }

    /// <summary>
    /// The date shifted to the first of its own calendar month.
    /// </summary>
    public bool FirstOfMonth { get; init; }

    public Str? Multiply { get; init; }

    /// <summary>
    /// The constant <see cref="Multiply"/>'s operand is multiplied by.
    /// </summary>
    public Decimal? By { get; init; }

    public IReadOnlyList<Str>? Subtract { get; init; }

    public IReadOnlyList<Str>? Join { get; init; }

    /// <summary>
    /// The separator that Join's members are joined with here.
    /// </summary>
    public Str? Separator { get; init; }

    public Str? Count { get; init; }

    public Str? Formatted { get; init; }

    /// <summary>
    /// How many decimal places a formatted amount shows.
    /// </summary>
    public int? Decimals { get; init; }

    /// <summary>
    /// Whether a formatted amount groups its thousands.
    /// </summary>
    public Boolean Grouped { get; init; }

    /// <summary>
    /// Whether the value is a count, a formatting, or a shift backwards.
    /// </summary>
    [JsonIgnore]
    public bool IsCountOrFormat => Count != null || Formatted != null || Add < 0;

    /// <summary>
    /// Whether the value is a product, a difference, a join or a month's first day.
    /// </summary>
    [JsonIgnore]
    public bool IsCalculation => Multiply != null || Subtract != null || Join != null || FirstOfMonth;

    public Str? Lookup { get; init; }

    public IReadOnlyList<TemplateComputeRow>? Table { get; init; }
}
