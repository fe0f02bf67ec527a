using System.Globalization;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// Everything a resolver may consult to turn a binding path into a value: the directory, who is
/// applying the template and for whom, the matter (when one is chosen), and "now".
///
/// The class is sealed, and `now` is supplied rather than read off the clock, so a value
/// that is the current time can still be tested.
///
/// <para><see cref="Culture"/> formats dates and numbers.</para>
/// </summary>
public sealed class BindingContext
{
    /// <summary>The firm directory.</summary>
    public required IFirmDirectory Directory { get; init; }

    /// <summary>The person applying the template - set by the consumer, with no signed-in identity yet.</summary>
    public PersonRecord? User { get; init; }

    /// <summary>The person the work is recorded for - set by the consumer, with no signed-in identity yet.</summary>
    public PersonRecord? Author { get; init; }

    /// <summary>The chosen matter, or null when the template is applied without one.</summary>
    public MatterRecord? Matter { get; init; }

    /// <summary>The current time, with its offset.</summary>
    public required DateTimeOffset Now { get; init; }

    /// <summary>The culture dates and numbers are formatted in.</summary>
    public required CultureInfo Culture { get; init; }

    /// <summary>The roles configured on this installation - asked for by `{matter.parties.<role>}` only.</summary>
    public IReadOnlyList<PartyRole> PartyRoles { get; init; } = [];
}
