namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// A party on one side of a proceeding: an individual or an organisation.
/// </summary>
public sealed class PartyRecord
{
    /// <summary>
    /// InRole falls back to names only for plaintiff and defendant, so applicants and respondents
    /// come only from recorded Parties.
    /// </summary>
    public const string Plaintiff = "plaintiff", Defendant = "defendant", Applicant = "applicant", Respondent = "respondent";

    public string? Id { get; init; }

    public required string Role { get; init; }

    public required string Name { get; init; }

    public string Number { get; init; } = string.Empty;

    public IReadOnlyList<string> Address { get; init; } = [];

    public string Kind { get; init; } = string.Empty;

    /// what a lawyer's Party(s) index reads back.
    public IReadOnlyDictionary<string, string> AsItem() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["role"] = Role,
        ["name"] = Name,
        ["number"] = Number,
        ["address"] = string.Join("\n", Address.Where(line => !string.IsNullOrWhiteSpace(line))),
        ["kind"] = Kind,
        ["id"] = Id ?? string.Empty,
    };

    /// a party from a name, splitting off the company number of the
    /// "COMPANY PTY LTD ACN 000 000 001" shape.
    internal static PartyRecord FromName(string role, string name)
    {
        // markers are tried in this order and the first found wins; each needs a space on both
        // sides.
        foreach (var marker in new[] { " ACN ", " ABN ", " ARBN " })
        {
            var at = name.IndexOf(marker, StringComparison.Ordinal);
            // e.g. "X PTY LTD ACN 000 000 001" gives Name "X PTY LTD" and Number "ACN 000 000
            // 001", the marker kept with the number; a marker at the very start leaves the name
            // whole.
            if (at > 0)
                return new PartyRecord { Role = role, Name = name[..at].Trim(), Number = name[(at + 1)..].Trim(), Kind = "company" };
        }

        return new PartyRecord { Role = role, Name = name.Trim() };
    }
}
