/********
 * Module: Microsoft 365 connections in the synced firm file
 *
 * Vocabulary:
 * - The synced firm settings file also carries the Microsoft 365 organisations the
 *   installation signs in to, under `connections`, beside connections to other systems.
 * - This file decides which connections those are and says what a change to them makes
 *   the operator do. None of it reaches for the filesystem or the settings store.
 *
 ********/

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The Microsoft 365 organisations a firm's synced settings file names, and what a
/// change to them asks of whoever runs the installation.
/// </summary>
public static class FirmMicrosoft365Connections
{
    /// <summary>
    /// The Microsoft 365 connections the synced settings document names, empty if it
    /// names none.
    /// </summary>
    public static IReadOnlyList<FirmConnection> Of(FirmSettingsDocument? firm)
    {
        var connections = new List<FirmConnection>();
        connections.AddRange((firm?.Connections ?? Array.Empty<FirmConnection>())
            .Where(connection => connection.System == "microsoft365"));
        return [.. connections];
    }

    /// <summary>
    /// Whether the Microsoft 365 organisations the synced settings document names differ
    /// from the ones this installation was started with.
    /// </summary>
    public static bool Changed(
        IReadOnlyList<FirmConnection> running,
        FirmSettingsDocument? synced
    ) => synced is not null && !running.SequenceEqual(
        Of(synced), SameConnection.Instance);

    /// <summary>
    /// Changed uses this with SequenceEqual, so the same connections listed in another order count
    /// as a change.
    /// </summary>
    private sealed class SameConnection : IEqualityComparer<FirmConnection>
    {
        public static readonly SameConnection Instance = new();

        public bool Equals(FirmConnection? x, FirmConnection? y)
        {
            if (x is null || y is null)
            {
                return ReferenceEquals(x, y);
            }
            var thisWithout = x with { Libraries = null, Profile = null };
            var otherWithout = y with { Libraries = null, Profile = null };
            // Record equality compares Libraries and Profile by reference, so both are cleared
            // above and compared by content here. Library order matters, and a missing list or
            // profile equals an empty one.
            return thisWithout == otherWithout
                && (x.Libraries ?? Array.Empty<string>())
                    .SequenceEqual(y.Libraries ?? Array.Empty<string>())
                && SameProfile(x.Profile, y.Profile);
        }

        /// <summary>
        /// Libraries and Profile are left out so connections that Equals calls the same always hash
        /// alike.
        /// </summary>
        public int GetHashCode(FirmConnection obj) =>
            (obj with { Libraries = null, Profile = null }).GetHashCode();

        /// <summary>
        /// Whether two profiles hold the same entries; a missing profile counts as an
        /// empty one.
        /// </summary>
        private static bool SameProfile(
            IReadOnlyDictionary<string, string>? x,
            IReadOnlyDictionary<string, string>? y
        ) => (x?.Count ?? 0) == (y?.Count ?? 0)
            && (x ?? new Dictionary<string, string>()).All(
                pair => y is not null && y.TryGetValue(pair.Key, out var other)
                    && other == pair.Value);
    }

    /// <summary>
    /// The words an installation adds to the operator's view when the organisations their
    /// firm syncs change, or null if they did not.
    /// </summary>
    public static string? RestartWords(
        IReadOnlyList<FirmConnection> running,
        FirmSettingsDocument synced,
        string restart
    ) {
        // A null synced document is never a change, so there are no words.
        if (!Changed(running, synced))
        {
            return null;
        }
        var now = Of(synced);
        // Connections are paired by Id, ignoring case. A new or gone connection is one whose Id
        // has no partner on the other side.
        var nowNames = Names(now.Where(each => !running.Any(was => SameId(was, each))));
        var wentNames = Names(running.Where(was => !now.Any(each => SameId(was, each))));
        var changedNames = Names(now.Where(
            each => running.Any(was => SameId(was, each)
                && !SameConnection.Instance.Equals(was, each))));
        var words = new List<string>();
        if (changedNames.Count > 0)
        {
            // ListOf joins names as "A, B and C", and a single name stands alone.
            words.Add("Your firm changed " + ListOf(changedNames) + ".");
        }
        if (wentNames.Count > 0)
        {
            words.Add("Your firm no longer uses " + ListOf(wentNames) + ".");
        }
        // There is only one closing sentence, chosen in this order: new organisations, then
        // changed ones, then gone ones. The last branch covers a change that pairs nothing
        // differently, such as a reorder or an Id differing only in case.
        words.Add(nowNames.Count > 0
            ? restart + " to use " + ListOf(nowNames)
                + ". After it restarts, sign in under Connections."
            : changedNames.Count > 0 ? restart + " to use the change."
                : wentNames.Count > 0
                    ? restart + " to stop signing in to "
                        + (wentNames.Count == 1 ? "it" : "them") + "."
                    : "Your firm changed its Microsoft 365 organisations. " + restart
                        + " to use them.");
        return string.Join(' ', words);
    }

    private static bool SameId(FirmConnection a, FirmConnection b) =>
        string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);

    private static List<string> Names(IEnumerable<FirmConnection> connections) =>
        connections.Select(each => each.Label ?? each.Id).ToList();

    /// <summary>
    /// One way of naming them: the list is what says how many.
    /// </summary>
    private static string ListOf(IReadOnlyList<string> names) => names.Count >= 2
        ? string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
        : string.Concat(names);
}
