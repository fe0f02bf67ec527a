using System.Globalization;
using Lornetec.HttpListener.Create.Configuration;
using static Lornetec.HttpListener.Create.Services.Calculations;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// An amount written out in words, for the document to say beside its figure: "Consideration: $500.00 (five hundred dollars and
/// no cents)".
/// </summary>
/// <remarks>
/// The words of a money amount are the number of whole dollars, then the cents as an ordinary number. Other currencies are not
/// written out.
/// </remarks>
public static class NumberWords
{
    /// <summary>
    /// The words for the numbers under twenty.
    /// </summary>
    private static readonly string[] Ones =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    ];

    /// <summary>
    /// The tens, by position: positions zero and one are never used, because a number under twenty is in <see cref="Ones"/> and not
    /// built from a tens word and a units word at all.
    /// </summary>
    private static readonly string[] Tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    /// <summary>
    /// The scales a number is broken into, largest first, each with the word that follows its count.
    /// </summary>
    private static readonly (long Value, string Name)[] Scales =
    [
        (1_000_000_000_000_000L, "quadrillion"), (1_000_000_000_000L, "trillion"), (1_000_000_000L, "billion"),
        (1_000_000L, "million"), (1000L, "thousand"),
    ];

    /// <summary>
    /// The words for an answer against its field's kind: the amount in dollars and cents, in full, for a dollar amount, and the
    /// value written out in words for a number field. <see langword="null"/> for every other kind of field and for an answer that
    /// is not of the field's kind.
    /// </summary>
    public static string Of(TemplateField field, string answer)
    {
        if (field is null || string.IsNullOrWhiteSpace(answer)) return null;

        switch (AnswerTypes.KindOf(field))
        {
            // Only dollar symbols are written out. Any other currency falls to the default and
            // gets no words.
            case Kind.Money when AnswerTypes.ReadMoney(answer) is { Symbol: "$" or "A$" or "NZ$" or "US$" } money:
                return Dollars(money.Cents);

            case Kind.Number when AnswerTypes.ReadNumber(answer) is { } number:
                return Number(number);

            default:
                return null;
        }
    }

    /// <summary>The amount's whole part in words, the cents as words, and a "dollar" word that agrees with the count.</summary>
    public static string Dollars(long cents)
    {
        // The sign is kept apart so whole dollars and cents are both worked out from the absolute
        // amount. For example, -12345 cents gives "minus one hundred and twenty-three dollars and
        // forty-five cents", and 100 gives "one dollar and no cents".
        string sign = cents < 0 ? "minus " : string.Empty;
        long absolute = Math.Abs(cents);
        long whole = absolute / 100;
        long remainder = absolute % 100;

        return $"{sign}{Whole(whole)} {(whole == 1 ? "dollar" : "dollars")} and {(remainder == 0 ? "no cents" : $"{Whole(remainder)} {(remainder == 1 ? "cent" : "cents")}")}";
    }

    /// <summary>
    /// A number written in words: the whole part, then "point" and the decimal part digit by digit. A decimal part of ".0" is no
    /// decimal part.
    /// </summary>
    public static string Number(decimal number)
    {
        string sign = number < 0 ? "minus " : string.Empty;
        // The invariant culture makes the separator '.' whatever the machine's culture is.
        // Trailing zeros then go, so 12.50 reads "twelve point five" and 3.0 reads "three".
        string text = Math.Abs(number).ToString(CultureInfo.InvariantCulture);
        int point = text.IndexOf('.', StringComparison.Ordinal);
        string whole = Whole(long.Parse(point < 0 ? text : text[..point], CultureInfo.InvariantCulture));
        string fraction = point >= 0 ? text[(point + 1)..].TrimEnd('0') : string.Empty;

        // Each character minus '0' indexes Ones, so the decimal part is read one digit at a time.
        return fraction.Length == 0 ? sign + whole : $"{sign}{whole} point {string.Join(' ', fraction.Select(digit => Ones[digit - '0']))}";
    }

    /// <summary>
    /// A whole number in words, its scales joined by commas: "one million, three hundred thousand and twelve". Negatives are "minus"
    /// and the number.
    /// </summary>
    public static string Whole(long number)
    {
        if (number < 0) return "minus " + Whole(-number);
        if (number < 1000) return Hundreds((int)number);

        List<string> parts = [];
        long remaining = number;
        foreach ((long value, string name) in Scales)
        {
            // Scales larger than what remains are skipped, so 1,000,005 never says "zero
            // thousand".
            if (remaining < value) continue;

            // The count is written by recursion, so a count of a thousand or more quadrillion
            // still reads in words.
            parts.Add(Whole(remaining / value) + " " + name);
            remaining %= value;
        }

        // "and" goes only before a last part under a hundred. For example, 1,300,012 joins as "one
        // million, three hundred thousand, and twelve", and the replace below drops that final
        // comma. 1,250 reads "one thousand, two hundred and fifty", because Hundreds supplies its
        // own "and".
        if (remaining > 0) parts.Add(remaining < 100 ? "and " + Hundreds((int)remaining) : Hundreds((int)remaining));

        return string.Join(", ", parts).Replace(", and ", " and ", StringComparison.Ordinal);
    }

    /// <summary>Under a thousand, the way a number reads without a comma between hundreds and tens: "three hundred and twelve".</summary>
    private static string Hundreds(int number) =>
        number < 100
            ? Tens0(number)
            : Ones[number / 100] + " hundred" + (number % 100 == 0 ? string.Empty : " and " + Tens0(number % 100));

    /// <summary>Under a hundred, the words themselves: "forty-two", "seventeen", "twenty".</summary>
    private static string Tens0(int number) =>
        number < 20 ? Ones[number] : number % 10 == 0 ? Tens[number / 10] : $"{Tens[number / 10]}-{Ones[number % 10]}";
}
