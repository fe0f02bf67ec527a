/*
 * Holds the outcome of a template gate run: each row stores up to four check verdicts for one
 * subject, and a row fails when any verdict is "fail". The result totals its rows into check and
 * failure counts, and Record turns them into a TemplateGateRecord. The replay types pair subjects
 * with document parts and list the versions to replay.
 */
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public sealed record TemplateGateProblem(string Check, string Message);

public sealed record TemplateGateRow
{
  public const string WordTemplateKind = "template";

  public const string FixtureKind = "fixture";

  public const string EdgeKind = "edge";

  public const string ReplayKind = "replay";

  public const string MadeCheck = "made";

  public const string ExpectedCheck = "expected";

  public const string OpensCheck = "opens";

  public const string RefillCheck = "refill";

  public required string Id { get; init; }

  public required string Kind { get; init; }

  public required string Subject { get; init; }

  public string Detail { get; init; } = "";

  public string? Made { get; init; }

  public string? Expected { get; init; }

  public string? Opens { get; init; }

  public string? Refill { get; init; }

  public IReadOnlyList<TemplateGateProblem> Problems { get; init; } =
    [];

  /// <summary>
  /// Null verdicts never count as failures, and the match is exact and case-sensitive, so "FAIL" or
  /// "failed" do not fail the row.
  /// </summary>
  public bool Failed =>
    new[] { Made, Expected, Opens, Refill }.Contains("fail");
}

public sealed record TemplateGateResult
{
  public required string TemplateId { get; init; }

  public required int Version { get; init; }

  public required IReadOnlyList<TemplateGateRow> Rows { get; init; }

  public int Fixtures { get; init; }

  public int Edges { get; init; }

  public int EdgesLeftOut { get; init; }

  public int Replayed { get; init; }

  public required string Replay { get; init; }

  public long ElapsedMs { get; init; }

  public int Checks => Rows.Count;

  public int Failed => Rows.Count(row => row.Failed);

  public bool Passed => Failed == 0;

  public TemplateGateRecord Record(string? reason)
  {
    // Each failure line is the row's subject, plus ": " and its first problem message when it has
    // one. For example, subject "S" with first problem "M" gives "S: M". At most the first ten
    // failed rows appear.
    var record = new TemplateGateRecord
    {
      Checks = Checks,
      Failed = Failed,
      Failures =
        [
          .. Rows
            .Where(row => row.Failed)
            .Take(10)
            .Select(row =>
              row.Problems.Count > 0
                ? row.Subject + ": " + row.Problems[0].Message
                : row.Subject
            ),
        ],
    };

    // The reason is kept, trimmed, only when some row failed and the reason is not blank.
    // Otherwise Reason stays null.
    record.Reason =
      Failed > 0 && !string.IsNullOrWhiteSpace(reason)
        ? reason.Trim()
        : null;
    return record;
  }
}

public sealed record TemplateGateReplayDocument(
  string Subject,
  DocumentPartContent Part
);

public sealed record TemplateGateReplayPlan(
  IReadOnlyList<TemplateGateReplayDocument> Documents,
  IReadOnlyList<int> Versions,
  string Note
)
{
  public const int FixturesPerVersion = 5;
}
