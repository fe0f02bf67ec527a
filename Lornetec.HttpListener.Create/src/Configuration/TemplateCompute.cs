using System.Text.Json.Serialization;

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
    public const string Days = "days";

    public const string BusinessDays = "businessDays";

    public const string Weeks = "weeks";

    public const string Months = "months";

    public const string Years = "years";

    /// <summary>
    /// The units a date shift may be given in.
    /// </summary>
    public static readonly IReadOnlyList<string> Units = [Days, BusinessDays, Weeks, Months, Years];

    public IReadOnlyList<string>? Sum { get; init; }

    public string? Gst { get; init; }
    public Decimal? Rate { get; init; }

    /// <summary>
    /// The id of the date the value is shifted from.
    /// </summary>
    public string? Date { get; init; }

    /// <summary>
    /// Add &lt; 0 is false for a null Add, so only an actual negative shift makes IsCountOrFormat
    /// true.
    /// </summary>
    public int? Add { get; init; }

    /// <summary>
    /// One of the Units above; nothing in this class checks it.
    /// </summary>
    public string? Unit { get; init; }

    public string? AddPeriod { get; init; }

    /// <summary>
    /// Whether the result is the day before the shifted date.
    /// </summary>
    public bool DayBefore { get; init; }

    public IReadOnlyList<string>? YearsBetween { get; init; }

    /// <summary>
    /// The date shifted to the first of its own calendar month.
    /// </summary>
    public bool FirstOfMonth { get; init; }

    public string? Multiply { get; init; }

    /// <summary>
    /// The constant <see cref="Multiply"/>'s operand is multiplied by.
    /// </summary>
    public Decimal? By { get; init; }

    public IReadOnlyList<string>? Subtract { get; init; }

    public IReadOnlyList<string>? Join { get; init; }

    /// <summary>
    /// The separator that Join's members are joined with here.
    /// </summary>
    public string? Separator { get; init; }

    public string? Count { get; init; }

    public string? Formatted { get; init; }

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

    public string? Lookup { get; init; }

    public IReadOnlyList<TemplateComputeRow>? Table { get; init; }
}
