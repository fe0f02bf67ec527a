using System.Globalization;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>Works out the answers a template calculates from its other answers.</summary>
public static partial class Calculations
{
	/// <summary>Work each calculated answer out from the other answers.</summary>
	/// <param name="template">The form the answers are the answers to.</param>
	/// <param name="answers">The answers as the form has them.</param>
	/// <returns>The answers, with every calculation that could be worked out holding its answer.</returns>
	/// <remarks>
	/// Done once a form's answers come into being, so that everything that follows looks at calculations and
	/// span columns exactly as it'd look at answers typed in. A calculation that isn't asked or can't be worked
	/// out gets no answer, not even one that was typed in for it.
	/// </remarks>
	public static IReadOnlyDictionary<string, string> Apply(Template template, IReadOnlyDictionary<string, string> answers)
	{
		List<TemplateField> computed = template.Fields.Where(field => field.Compute != null).ToList();
		List<TemplateField> listCalculations = template.Fields
			.Where(field => field.Type == "list" && field.Fields.Any(item => item.Compute != null)).ToList();
		// With nothing to calculate, the same dictionary comes back, not a copy.
		if (computed.Count == 0 && listCalculations.Count == 0)
			return answers;
		// Works on a copy, so the answers passed in are left as they were.
		Dictionary<string, string> result = new(answers, StringComparer.Ordinal);
		// A row calculation could reach for something its own list holds, so list calculations are worked out
		// first -- and per item, each from the row it's on.
		foreach (TemplateField list in listCalculations)
			if (result.TryGetValue(list.Id, out string? value))
				result[list.Id] = WithItemValues(template, list, value);
		foreach (TemplateField field in InOrder(computed))
		{
			result.Remove(field.Id); // worked out from the other answers, not from one that's already here
			if (!Conditions.IsAsked(template, field, result))
				continue;
			// The answers here grow as each calculation lands, so a later one reads the values the
			// earlier ones worked out.
			string? value = Value(template, field.Compute!, new Typed(template, result));
			if (value is { Length: > 0 })
				result[field.Id] = value;
		}
		return result;
	}

	// Each item's calculations are worked out from that item's other columns.
	private static string WithItemValues(Template template, TemplateField list, string answer)
	{
		IReadOnlyList<ListAnswerItem> items = ListAnswers.Items(answer);
		if (items.Count == 0)
			return answer;
		// The list's columns stand in for the form's fields, so a column id resolves just as a
		// field id would.
		Template itemForm = template with { Fields = list.Fields };
		IReadOnlyList<TemplateField> workedOut = InOrder(list.Fields.Where(field => field.Compute != null).ToList());
		return ListAnswers.ToAnswer(items.Select(item =>
		{
			// The item's own answers, less the columns worked out here -- a calculation sees only its own row.
			Dictionary<string, string> values = item.Values
				.Where(pair => workedOut.All(field => field.Id != pair.Key))
				.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
			foreach (TemplateField field in workedOut)
			{
				string? value = Value(itemForm, field.Compute!, new Typed(itemForm, values));
				if (value is { Length: > 0 })
					values[field.Id] = value;
			}
			return item with { Values = values };
		}));
	}

	/// <summary>What a calculation's <i>value</i> is, as opposed to what the form it's going in wants it typed as.</summary>
	public enum Kind
	{
		/// <summary>Money — everything built from <c>sum</c>, <c>gst</c> and <c>subtract</c>.</summary>
		Money,
		/// <summary>A date — moving another by days, weeks, months or years.</summary>
		Date,
		/// <summary>A number — years between dates, a count, or multiplying.</summary>
		Number,
		/// <summary>Text — whatever's <c>formatted</c>, <c>joined</c> or looked <c>up</c>.</summary>
		Text,
	}

	/// <summary>What form the value this calculation works out has to go in.</summary>
	public static Kind KindOf(TemplateCompute compute) => KindOf(compute, null);

	/// <summary>What form the value this calculation works out has to go in.</summary>
	/// <param name="template">The form it's in, so a kind that follows another field's can be worked out. Without one a multiplication counts as a number.</param>
	public static Kind KindOf(TemplateCompute compute, Template? template) => (compute.Sum, compute.Gst, compute.Subtract) switch
	{
		(not null, _, _) or (_, not null, _) or (_, _, not null) => Kind.Money,
		_ when compute.Multiply != null => template != null && ListAnswers.AnyField(template, compute.Multiply) is { } field
			? AnswerTypes.KindOf(field) : Kind.Number,
		_ when compute.Date != null => Kind.Date,
		_ when compute.YearsBetween != null || compute.Count != null => Kind.Number,
		_ => Kind.Text,
	};

	/// <summary>The fields a calculation reads — for a span, the list it's a column of.</summary>
	public static IEnumerable<string> Inputs(TemplateCompute compute) =>
		(compute.Sum ?? []).Select(input => input.Split('.')[0])
			.Concat(new[] { compute.Gst, compute.Date, compute.AddPeriod, compute.Lookup, compute.Multiply, compute.Count, compute.Formatted }.OfType<string>())
			.Concat(compute.YearsBetween ?? [])
			.Concat(compute.Subtract ?? [])
			.Concat(compute.Join ?? [])
			.Concat((compute.Table ?? []).SelectMany(row => Conditions.FieldsIn(row.When)));

	/// <summary>
	/// Checks run in this order. Sum and Lookup return even when they get nothing. The others fall
	/// through to the next check when their inputs can't be read.
	/// </summary>
	private static string? Value(Template template, TemplateCompute compute, Typed answers)
	{
		if (compute.Sum is { } inputs) return Sum(template, inputs, answers);
		if (compute.Gst is { } tax && answers.Of(tax, Kind.Money) is { } price
			&& AnswerTypes.ReadMoney(price) is { } net)
			return net.Times((compute.Rate ?? GstRate) / 100).ToString();
		if (compute.Date is { } start && MovedDate(compute, start, answers) is { } moved)
			return moved.ToString("d MMMM yyyy", Culture);
		if (compute.YearsBetween is [var from, var to] && answers.Date(from) is { } begun && answers.Date(to) is { } ended)
			return (WholeYears(begun, ended) is { } years && years >= 0
				? years.ToString(CultureInfo.InvariantCulture) : null)!;
		if (compute.Lookup is { } key) return Looked(template, compute, answers.Text(key), answers.Answers);
		if (compute.Multiply is { } multiplied && compute.By is { } by)
			return Product(template, multiplied, by, answers);
		if (compute.Subtract is [var earnings, var deductions]
			&& answers.Of(earnings, Kind.Money) is { } gross && answers.Of(deductions, Kind.Money) is { } less
			&& AnswerTypes.ReadMoney(gross) is { } smaller && AnswerTypes.ReadMoney(less) is { } bigger
			&& smaller.Symbol == bigger.Symbol)
			return (smaller with { Cents = smaller.Cents - bigger.Cents }).ToString();
		if (compute.Count is { } of)
			return template.Field(of) is { Type: "list" } list
				? ListAnswers.Count(list, answers.Text(of)).ToString(CultureInfo.InvariantCulture)
				: null;
		if (compute.Formatted is { } formatted && AnswerTypes.ReadNumber(answers.Of(formatted, Kind.Number)) is { } number)
		{
			// Rounding happens here, away from zero, rather than by the format string. 1234.5 with
			// no decimals becomes 1235, or "1,235" grouped. Invariant culture keeps the separators
			// "," and ".".
			decimal rounded = decimal.Round(number, compute.Decimals ?? 0, MidpointRounding.AwayFromZero);
			return rounded.ToString((compute.Grouped ? "N" : "F") + (compute.Decimals ?? 0).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
		}
		// Blank answers are dropped and the rest trimmed. If every answer is blank there's no
		// answer at all.
		return (compute.Join is { } text
			? string.Join(compute.Separator ?? " ", text.Select(answers.Text).Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()))
			: null) is { Length: > 0 } joined ? joined : null;
	}

	/// <summary>A number times a rate, in whatever form the thing it comes off is.</summary>
	private static string? Product(Template template, string multiplied, decimal by, Typed answers) =>
		ListAnswers.AnyField(template, multiplied) is not { } field ? null
		: AnswerTypes.KindOf(field) switch
		{
			Kind.Money => AnswerTypes.ReadMoney(answers.Of(multiplied, Kind.Money)) is { } earned
				? earned.Times(by).ToString() : null,
			Kind.Number => AnswerTypes.ReadNumber(answers.Of(multiplied, Kind.Number)) is { } some
				? (some * by).ToString("0.##########", CultureInfo.InvariantCulture) : null,
			_ => null,
		};

	private static string? Sum(Template template, IReadOnlyList<string> inputs, Typed answers)
	{
		Money? total = null;
		foreach (string input in inputs)
		{
			string[] parts = input.Split('.');
			// A span is a money column of a list, summed over every row; anything else is a single answer.
			// Only money takes part in a sum.
			IEnumerable<string?> values;
			// Only an id of exactly two parts whose list column is money sums over rows. Any other
			// id with a dot is looked up whole, as a single answer.
			if (parts.Length == 2 && template.Field(parts[0]) is { Type: "list" } list && list.Fields.FirstOrDefault(item => item.Id == parts[1]) is { } column && AnswerTypes.KindOf(column) == Kind.Money)
				values = ListAnswers.Items(answers.Text(parts[0])).Select(item => item.Value(parts[1]));
			else
				values = new[] { answers.Of(input, Kind.Money) };
			// Blank answers are skipped. So is an amount whose symbol differs from the first
			// amount read: it's left out, not converted.
			foreach (string? text in values)
				if (!string.IsNullOrWhiteSpace(text) && AnswerTypes.ReadMoney(text) is { } money
					&& (total is not { } earlier || earlier.Symbol == money.Symbol))
					total = total is { } soFar ? soFar with { Cents = soFar.Cents + money.Cents } : money;
		}
		return total?.ToString();
	}

	/// <summary>A calculation's from date, gone on by a number of days, business days, weeks, months or years.</summary>
	private static DateOnly? MovedDate(TemplateCompute compute, string from, Typed answers)
	{
		if (answers.Date(from) is not { } start)
			return null;
		var (count, unit) = compute.AddPeriod is { } period ? ReadPeriod(answers.Text(period)) ?? (-1, "")
			: (compute.Add ?? 0, compute.Unit ?? "days");
		// && binds tighter than ||, so any unit Moved doesn't know gives no date. A negative count
		// is refused for a period read from an answer, which includes the (-1, "") an unreadable
		// one becomes, and for business days. A fixed negative count of days, weeks, months or
		// years moves the date back.
		if (count < 0 && (compute.AddPeriod != null || unit == "businessDays") || !TemplateCompute.Units.Contains(unit))
			return null;
		// Moving comes first, then FirstOfMonth, then DayBefore. So 15 March 2024 plus 1 month is
		// 15 April, then 1 April, then 31 March.
		DateOnly moved = Moved(start, count, unit);
		if (compute.FirstOfMonth)
			moved = new DateOnly(moved.Year, moved.Month, 1);
		return compute.DayBefore ? moved.AddDays(-1) : moved;
	}

	/// <summary>A date gone on by a number of days, business days, weeks, months or years.</summary>
	public static DateOnly Moved(DateOnly date, int count, string unit)
	{
		switch (unit)
		{
			case "businessDays":
				// Only weekdays count, so Friday plus 1 business day is Monday. A count of 0 keeps
				// the start date even when it falls on a weekend.
				while (count > 0)
				{
					date = date.AddDays(1);
					if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
						count--;
				}
				return date;
			case "weeks": return date.AddDays(7 * count);
			// AddMonths keeps to the month's end, so 31 January plus 1 month is the last day of
			// February.
			case "months": return date.AddMonths(count);
			case "years": return date.AddYears(count);
			default: return date.AddDays(count);
		}
	}

	// Whole years from `from` to `to` -- negative when `to` is before `from`, rather than thrown on.
	private static int WholeYears(DateOnly from, DateOnly to)
	{
		int years = to.Year - from.Year;
		// A date of birth of 15 June 2000 gives 23 on 14 June 2024: 24 years on would be 15 June,
		// which is after. From 29 February 2000, AddYears(1) lands on 28 February 2001, so that
		// day already counts 1.
		return from.AddYears(years) > to ? years - 1 : years;
	}

	private static string? Looked(Template template, TemplateCompute compute, string key, IReadOnlyDictionary<string, string> answers)
	{
		decimal? number = AnswerTypes.ReadNumber(key);
		AnswerScope scope = new(template, answers);
		string? value = null;
		foreach (TemplateComputeRow row in compute.Table ?? [])
		{
			// Every row is tried and the last one that matches wins. With rising AtLeast
			// thresholds of 0, 1000 and 5000, a key of 2500 gets the 1000 row. A threshold row
			// never matches a key that isn't a number.
			if (row.AtLeast is { } threshold && (number is not { } given || given < threshold))
				continue;
			if (row.EqualTo is { } precise && !string.Equals(
				Conditions.Normalise(template.Field(compute.Lookup), key), precise, StringComparison.Ordinal))
				continue;
			if (row.When == null || Conditions.Holds(row.When, scope))
				value = row.Value;
		}
		return value;
	}

	/// <summary>Whatever date this is, written the way it's read — nothing if it isn't one.</summary>
	public static DateOnly? ReadDate(string? text)
	{
		string? clean = WithoutOrdinals(text?.Trim());
		// The firm's culture is tried first, then the invariant one. "Sept" is turned into "Sep"
		// so the MMM formats can match it.
		if (clean != null && (DateOnly.TryParseExact(Regex.Replace(clean, @"\bSept\b", "Sep", RegexOptions.IgnoreCase),
				DateFormats, Culture, DateTimeStyles.None, out DateOnly date)
			|| DateOnly.TryParseExact(
				Regex.Replace(clean, @"\bSept\b", "Sep", RegexOptions.IgnoreCase),
				DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)))
			return date;
		return null;
	}

	// A day number loses its ordinal (1st, 2nd, 3rd, 4th), and a leading "1 of January" reads as "1 January".
	private static string? WithoutOrdinals(string? text) => text == null ? null
		: Regex.Replace(Regex.Replace(text, @"\b(\d{1,2})(?:st|nd|rd|th)\b", "$1", RegexOptions.IgnoreCase),
			@"^(\d{1,2})\s+of\s+", "$1 ", RegexOptions.IgnoreCase);

	/// <summary>A number of days, business days, weeks, months or years, or nothing — as written or as words.</summary>
	public static (int Count, string Unit)? ReadPeriod(string? text)
	{
		// Matching is done on trimmed, lower-case text, and the pattern has to take the whole of
		// it.
		if (text == null || PeriodPattern().Match(text.Trim().ToLowerInvariant()) is not { Success: true } match)
			return null;
		// Words count by their place in NumberWords, so "three weeks" is 3. NumberStyles.None
		// takes bare digits only, with no sign.
		int count = int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int spelled)
			? spelled : Array.IndexOf(NumberWords, match.Groups[1].Value);
		string unit = match.Groups[2].Value switch
		{
			var word when word.StartsWith("business", StringComparison.Ordinal) => "businessDays",
			var word when word.StartsWith("week", StringComparison.Ordinal) => "weeks",
			var word when word.StartsWith("month", StringComparison.Ordinal) => "months",
			var word when word.StartsWith("year", StringComparison.Ordinal) => "years",
			_ => "days",
		};
		return count >= 0 ? (count, unit) : null;
	}

	/// <summary>Order calculated fields so that a calculation's inputs have been worked out first.</summary>
	private static IReadOnlyList<TemplateField> InOrder(IReadOnlyList<TemplateField> computed)
	{
		// Two calculations with one id make ToDictionary throw.
		Dictionary<string, TemplateField> byId = computed.ToDictionary(field => field.Id, StringComparer.Ordinal);
		List<TemplateField> ordered = [];
		HashSet<string> seen = new(StringComparer.Ordinal);
		void Visit(TemplateField field)
		{
			// The id is marked before its inputs are visited, so a cycle of calculations stops
			// rather than recursing forever. Inside a cycle, one member necessarily runs before an
			// input it reads.
			if (!seen.Add(field.Id))
				return;
			// Inputs that aren't calculations are typed answers and need no ordering.
			foreach (string input in Inputs(field.Compute!))
				if (byId.TryGetValue(input, out TemplateField? earlier))
					Visit(earlier);
			ordered.Add(field);
		}
		foreach (TemplateField field in computed)
			Visit(field);
		return ordered;
	}

	private static readonly CultureInfo Culture = FirmCulture.Named(null);
	private static readonly string[] DateFormats = { "d MMMM yyyy", "d MMM yyyy", "dd MMMM yyyy", "yyyy-MM-dd", "d/M/yyyy", "dd/MM/yyyy", "MMMM d, yyyy", "MMMM d yyyy" };

	/// <summary>The rate, in percent, a <c>gst</c> calculation charges when it doesn't say otherwise.</summary>
	public const decimal GstRate = 10m;

	/// <summary>
	/// The order has to stay zero to twelve, because a word's index is its value.
	/// </summary>
	private static readonly string[] NumberWords = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve" };

	[GeneratedRegex(@"^(\d{1,4}|zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve)\s+(business\s+days?|days?|weeks?|months?|years?)$")]
	private static partial Regex PeriodPattern();

	/// <summary>What the rest of this needs every answer looked up with — as the form it's read off, and kept honest about which answers are the right kind.</summary>
	private sealed record Typed(Template Template, IReadOnlyDictionary<string, string> Answers)
	{
		public string? Text(string id) => Answers.GetValueOrDefault(id);

		/// <summary>An answer, if there is one and it's what a calculation asking for it wants — never one of another form taken as if it were.</summary>
		public string? Of(string id, Kind kind) => ListAnswers.AnyField(Template, id) is { } field
			&& (field.Compute is { } compute ? Calculations.KindOf(compute, Template) : AnswerTypes.KindOf(field)) == kind
				? Answers.GetValueOrDefault(id) : null;

		public DateOnly? Date(string id) => AnswerTypes.ReadDate(Of(id, Kind.Date));
	}

	/// <summary>An amount of money — worked out in cents, so adding to it never loses a cent, and kept with its symbol so $ and £ aren't taken for one another.</summary>
	public readonly partial record struct Money(long Cents, string Symbol)
	{
		[GeneratedRegex(@"^(-)?\s*(A\$|AU\$|NZ\$|US\$|\$|£|€|AUD\s?|NZD\s?|USD\s?|GBP\s?|EUR\s?)?\s*(-)?\s*(\d{1,3}(?:,\d{3})+|\d+)(?:\.(\d{1,2}))?$")]
		private static partial Regex Pattern();

		/// <summary>Whatever amount this is, or nothing if it isn't one.</summary>
		public static Money? Read(string? text)
		{
			if (text == null || Pattern().Match(text.Trim()) is not { Success: true } match)
				return null;
			// A digit run too long for a long makes long.Parse throw.
			long whole = long.Parse(match.Groups[4].Value.Replace(",", "", StringComparison.Ordinal), CultureInfo.InvariantCulture);
			// One decimal digit means tens of cents, so "$1,234.5" is 123450 cents.
			int cents = match.Groups[5].Success ? int.Parse(match.Groups[5].Value.PadRight(2, '0'), CultureInfo.InvariantCulture) : 0;
			bool negative = match.Groups[1].Success || match.Groups[3].Success;
			// Without a symbol an amount is dollars. AUD and AU$ fold into "$" so they add up with
			// it, while NZ$, NZD and the rest stay separate.
			string symbol = match.Groups[2].Success ? match.Groups[2].Value.Trim() : "$";
			if (symbol is "AUD" or "AU$")
				symbol = "$";
			long total = whole * 100 + cents;
			return new Money(negative ? -total : total, symbol);
		}

		/// <summary>This amount at a rate, rounded the way money is rounded.</summary>
		public Money Times(decimal rate) => this with { Cents = (long)Math.Round(Cents * rate, MidpointRounding.AwayFromZero) };

		/// <summary>This amount as it reads in a document — with its cents only if it has any.</summary>
		public string Printed(bool withCents) => !withCents && Cents % 100 == 0 ? ToString()[..^".00".Length] : ToString();

		public override string ToString()
		{
			// The sign goes before the symbol, so -1234 cents reads "-$12.34".
			long cents = Math.Abs(Cents);
			// A symbol ending in a letter gets a space, as in "USD 12.00". "$" doesn't, as in
			// "$12.00".
			string symbol = Symbol.Length > 1 && char.IsLetter(Symbol[^1]) ? Symbol + " " : Symbol;
			return (Cents < 0 ? "-" : "") + symbol
				+ (cents / 100).ToString("#,0", CultureInfo.InvariantCulture) + "." + (cents % 100).ToString("00", CultureInfo.InvariantCulture);
		}
	}

}
