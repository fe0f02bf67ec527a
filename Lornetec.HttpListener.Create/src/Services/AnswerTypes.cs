using System;
using System.Globalization;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The answer types a template may declare, and reading answers as them. <see cref="Money"/> is the cent-exact amount in
/// <see cref="Calculations"/>; <see cref="Date"/> and <see cref="Number"/> read as a date and a number.
/// </summary>
public static class AnswerTypes
{
    /// <summary>
    /// Types are matched exactly, so "Money" is not Money.
    /// </summary>
    public const string Money = "money";
    public const string Date = "date";
    public const string Number = "number";

    /// <summary>A declared type — and <see cref="Computed"/>, which is what makes a field one.</summary>
    public static bool Known(string? type) => type is Money or Date or Number or Computed;

    /// <summary>
    /// Without a formula, a field declared "computed" is treated as text by KindOf.
    /// </summary>
    public const string Computed = "computed";

    /// <summary>
    /// What a field holds: the kind its formula returns when it has one, otherwise the kind its declared type names
    /// (text for any other).
    /// </summary>
    public static Calculations.Kind KindOf(TemplateField field) => field.Compute is { } compute
        ? Calculations.KindOf(compute)
        : field.Type switch
        {
            Money => Calculations.Kind.Money,
            Date => Calculations.Kind.Date,
            Number => Calculations.Kind.Number,
            _ => Calculations.Kind.Text
        };

    /// <summary>The cent-exact amount an answer reads as, or <c>null</c> when it does not answer one.</summary>
    public static Calculations.Money? ReadMoney(string? text) => Calculations.Money.Read(text);

    /// <summary>The date an answer reads as, or <c>null</c> — delegated to <see cref="Calculations.ReadDate" />.</summary>
    public static DateOnly? ReadDate(string? text) => Calculations.ReadDate(text);

    /// <summary>The number an answer reads as, or <c>null</c>.</summary>
    public static decimal? ReadNumber(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out decimal number)
            ? number
            : null;

    /// <summary>Whether an answer reads as what the field holds; an empty answer, and any text, does.</summary>
    public static bool Reads(TemplateField field, string? value) => string.IsNullOrWhiteSpace(value) || KindOf(field) switch
    {
        Calculations.Kind.Money => ReadMoney(value) is not null,
        Calculations.Kind.Date => ReadDate(value) is not null,
        Calculations.Kind.Number => ReadNumber(value) is not null,
        _ => true
    };
}
