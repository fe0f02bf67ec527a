namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// The proceeding a matter is filed in before a court or tribunal: the court, its number
/// there, and who is on which side of it (<see cref="MatterRecord.Proceeding"/>).
/// </summary>
public sealed class ProceedingRecord
{
    /// the parties in a role: those recorded for it, else the plaintiffs' or defendants'
    /// names read as parties.
    public IReadOnlyList<PartyRecord> InRole(string role) =>
        Parties.Any(party => party.Role == role)
            ? Parties.Where(party => party.Role == role).ToList()
            : (role switch { "plaintiff" => Plaintiffs, "defendant" => Defendants, _ => [] })
              .Select(name => PartyRecord.FromName(role, name)).ToList();

    public required string Court { get; init; }

    public string Division { get; init; } = string.Empty;

    public required string Number { get; init; }

    /// the names on each side
    public IReadOnlyList<string> Plaintiffs { get; init; } = [];

    /// <summary>
    /// InRole reads these names only for "defendant" (Plaintiffs for "plaintiff") and only while
    /// Parties holds no one in that role; other roles give nothing.
    /// </summary>
    public IReadOnlyList<string> Defendants { get; init; } = [];

    /// which side of it the firm's client is on
    public string ClientRole { get; init; } = "plaintiff";

    /// who each side of the proceeding is, per role, in place of the names
    /// <c>Plaintiffs</c> and <c>Defendants</c> hold
    public IReadOnlyList<PartyRecord> Parties { get; init; } = [];
}
