/*
 * turns the outcomes of one sync run into a report and one message for the customer. From reads
 * the outcomes once and keeps the failed ones. From them it builds the failed and sign-in label
 * lists, the summaries, one ConnectorSync per outcome and one reason per failure. Why maps a
 * failure to customer wording. Describe picks a single message by checking an unfinished sign-in,
 * then failures, then pending sign-ins, then success.
 */
using System.Net;
using System.Net.Sockets;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

//
// the one account sync Create just ran
//
public sealed record SyncReport(
    string                SignedInAs,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string> NeedSignIn,
    IReadOnlyList<string> Summaries)
{
    //
    // what happened to one connector on the last sync
    //
    public sealed record ConnectorSync(
        string          Id,
        string          Integration,
        string          Label,
        SyncOutcome     Outcome,
        string          Summary,
        string          Error,
        DateTimeOffset? LastSynced)
    {
        //
        // a sync message is one line, but a driver error still carries its whole stack behind the first. Keep the head.
        //
        private const int ErrorLength = 300;

        //
        // how many records a synced connection just imported
        //
        public int? Count { get; init; }

        //
        // one connector's outcome, off the result or the failure, whichever came back
        //
        public static ConnectorSync From(ConnectorOutcome outcome)
        {
            string Id          = outcome.Connector.Id;
            string Integration = outcome.Connector.Integration;
            string Label       = outcome.Connector.Label;

            // a failure wins over any result, and a result counts only when its Synced is true;
            // sign-in is needed only with no failure and no result, so a result with Synced false
            // ends as Idle.
            SyncOutcome Synced = outcome.Failed
                ? SyncOutcome.Failed
                : outcome.Result?.Synced == true
                    ? SyncOutcome.Synced
                    : SyncReport.NeededSignIn(outcome)
                        ? SyncOutcome.NeedsSignIn
                        : SyncOutcome.Idle;

            return new ConnectorSync(
                Id,
                Integration,
                Label,
                Synced,
                outcome.Result?.Summary,
                outcome.Failure is not null ? ConnectorSync.OneLine(outcome.Failure.Message) : null,
                outcome.LastSynced)
            {
                Count = outcome.Result?.Count
            };
        }

        private static string OneLine(string message)
        {
            // Split with a limit of 2 stops at the first newline, and Trim also drops a trailing
            // carriage return; a 500-character line becomes its first 300 characters plus "...",
            // while a line of exactly 300 stays whole.
            string Line = message.Split('\n', 2)[0].Trim();

            return Line.Length > ConnectorSync.ErrorLength ? Line[..ConnectorSync.ErrorLength] + "..." : Line;
        }
    }

    public enum SyncOutcome
    {
        Synced,

        Failed,

        NeedsSignIn,

        Idle
    }

    /// <summary>
    /// with SignedInAs null, Describe(true) reports that sign-in did not finish, while
    /// Describe(false) returns just "Synced."
    /// </summary>
    public static SyncReport None { get; } = new(
        SignedInAs:  null,
        Failed:      [],
        NeedSignIn:  [],
        Summaries: []);

    public IReadOnlyList<ConnectorSync> Connectors { get; init; } = [];

    /// <summary>
    /// one customer message per failed connector, in the same order as Failed; only From fills it.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; init; } = [];

    //
    // a sync is clean when nothing failed and nothing stops the next one from running on its own
    //
    public bool Succeeded => this.Failed.Count == 0 && this.NeedSignIn.Count == 0;

    public static SyncReport From(
        string?                     signedInAs,
        IEnumerable<ConnectorOutcome> outcomes)
    {
        // the outcomes are enumerated once here; Failed and Reasons both come from Problems, so
        // they share one order and count, which Describe relies on.
        List<ConnectorOutcome> All = [.. outcomes];
        List<ConnectorOutcome> Problems = [.. All.Where(outcome => outcome.Failed)];

        return new(
            SignedInAs: signedInAs,
            Failed:     [.. Problems.Select(outcome => outcome.Connector.Label)],
            NeedSignIn: [.. All.Where(SyncReport.NeededSignIn).Select(outcome => outcome.Connector.Label)],
            Summaries:  [.. All.Select(outcome => outcome.Result?.Summary).OfType<string>()])
        {
            Connectors = [.. All.Select(ConnectorSync.From)],
            Reasons    = [.. Problems.Select(outcome => SyncReport.Why(outcome.Connector.Label, outcome.Failure))]
        };
    }

    //
    // one connector's failure as the words a customer reads on the connections page, typed rather than substring-matched
    //
    public static string Why(string label, Exception? failure) => failure switch
    {
        SyncProblemException problem => problem.Message,

        UnauthorizedAccessException
            => $"Create was refused access to the {label}. Ask your Create administrator to check that you have access to it.",

        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
            => $"Create was refused access to the {label}. Signing in to Microsoft 365 again on the Microsoft 365 page usually fixes this.",

        TimeoutException or TaskCanceledException or SocketException or HttpRequestException
            => $"Create could not reach the {label}. Check that this computer is online; Create tries again every 30 minutes.",

        _ => $"Create could not sync the {label}. If it keeps happening, send your logs from the Support page."
    };

    /// <summary>
    /// the connector pattern also fails when Connector is null, so such an outcome never counts as
    /// needing sign-in.
    /// </summary>
    private static bool NeededSignIn(ConnectorOutcome outcome) =>
        outcome is
        {
            Failed:    false,
            Result:    null,
            Connector: { NeedsMicrosoft365: true }
        };

    public string Describe(bool signIn)
    {
        if (signIn && this.SignedInAs is null)
        {
            return "Sign-in did not finish, so nothing was synced.";
        }

        if (this.Failed.Count > 0)
        {
            // when Reasons does not line up with Failed, as in a report built without From, each
            // label goes through Why with a plain IOException, which falls to the generic "could
            // not sync" wording.
            string Reason = this.Reasons.Count == this.Failed.Count
                ? string.Join(" ", this.Reasons)
                : string.Join(" ", this.Failed.Select(label => SyncReport.Why(label, new IOException())));

            return Reason + " In the meantime, Create keeps using what it last synced.";
        }

        if (this.NeedSignIn.Count > 0)
        {
            return $"Sign in to Microsoft 365 to sync the {SyncReport.Join(this.NeedSignIn)}.";
        }

        // the summaries "3 files" and "2 sites" give "Synced: 3 files, 2 sites."; with no
        // summaries the colon is left out too.
        string Synced = this.Summaries.Count > 0 ? ": " + string.Join(", ", this.Summaries) : string.Empty;

        return signIn ? $"Signed in as {this.SignedInAs}, and synced{Synced}." : $"Synced{Synced}.";
    }

    /// <summary>
    /// reached only with at least one label; ["Mail", "Files", "Calendar"] joins as "Mail, Files
    /// and Calendar".
    /// </summary>
    private static string Join(IReadOnlyList<string> labels) =>
        labels.Count == 1 ? labels[0] : string.Join(", ", labels.Take(labels.Count - 1)) + " and " + labels[^1];
}
