namespace Lornetec.HttpListener.Create.Services;

using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

/// <summary>
/// The one document Create may open in Word from outside of Word: how the matter came to be known, and, if the user already
/// chose one, where to save it. The rest of the user's choice, the template, starts after Word connects.
/// </summary>
public sealed record PendingStart(MatterRecord Matter, ChosenFolder? Folder, string From);

/// <summary>
/// Holds the one offer in flight. Create runs per user, so there is at most one; a second request simply takes its place,
/// because only the most recently offered document can legitimately open. Thread-safe: the local server handles requests
/// concurrently.
/// </summary>
public sealed class PendingStarts
{
    /// <summary>
    /// Null means no offer is pending. Offer replaces the whole record, and Clear sets null only
    /// while this still holds the exact instance that was handed over.
    /// </summary>
    private PendingStart? _current;

    /// <summary>
    /// The current offer, or null if none. The reader sees a complete offer or none at all, never half of one.
    /// </summary>
    public PendingStart? Current => Volatile.Read(ref _current);

    /// <summary>
    /// Overwrites any earlier offer without looking at it. A later Clear for the replaced instance
    /// then returns false and leaves this offer in place.
    /// </summary>
    public void Offer(PendingStart start) => Volatile.Write(ref _current, start);

    /// <summary>
    /// Forgets <paramref name="shown"/> once it has been handed over. Refuses if the offer in flight has since been replaced, so the
    /// earlier one cannot take the later one with it.
    /// </summary>
    public bool Clear(PendingStart shown) => shown is not null
        && ReferenceEquals(Interlocked.CompareExchange(ref _current, null, shown), shown);
}
