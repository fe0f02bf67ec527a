using Lornetec.HttpListener.Create.Services;
using log4net;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>What a sync attempt produced — nothing when the connector was skipped.</summary>
/// <param name="Synced">Whether the connector reached its repository this open.</param>
/// <param name="Summary">A line for the status view, when there is one to say.</param>
/// <param name="Count">How many things it brought down, when the connector counts them.</param>
public sealed record ConnectorResult(
    bool Synced,
    string? Summary = null,
    int? Count = null)
{
    /// <summary>No sync.</summary>
    public static ConnectorResult NotSynced() =>
        new(Synced: false);
}

/// <summary>What Create knows how to find prompts and bodies with, as mounted content.</summary>
/// <remarks>
/// <para>There are two kinds of connector, and this registry holds both. <i>Fixed</i> ones are
/// registered once and never change under a running host. <i>Sourced</i> ones are catalogues,
/// and they are asked each time the connectors are wanted rather than at start-up.</para>
/// <para>The sourced side is lazy because a catalogue may not know its connectors yet when it is
/// registered. A one-shot source would say there was nothing and stay nothing.</para>
/// </remarks>
public sealed class ConnectorRegistry
{
    /// <summary>How long to wait for another pass of the same connector to finish.</summary>
    public static readonly TimeSpan PassWait = TimeSpan.FromMinutes(5);

    private static readonly ILog Log = LogManager.GetLogger(typeof(ConnectorRegistry));

    /// <summary>
    /// The directory for the per-connector lock files. Null lets passes of one connector overlap.
    /// </summary>
    private readonly string? _locks;

    private readonly List<ICreateConnector> _connectors = [];

    /// <summary>Catalogues that can be asked for their connectors — asked each time one is wanted,
    /// so what they hold at that moment is what counts.</summary>
    private readonly List<Func<IReadOnlyList<ICreateConnector>>> _sources = [];

    /// <summary>When each connector last reached its own repository — for the status view, which
    /// keeps saying it rather than saying the connector has never worked.</summary>
    private readonly Dictionary<string, DateTimeOffset> _lastSynced = [];

    /// <summary>
    /// Guards _connectors, _sources and _lastSynced. Every read copies under it, so nothing is
    /// enumerated while it is held.
    /// </summary>
    private readonly Lock _lock = new();

    private readonly TimeProvider _clock;

    /// <summary>Starts out empty. Without <paramref name="locks"/>, passes of one connector are
    /// not kept apart.</summary>
    public ConnectorRegistry(TimeProvider? clock = null, string? locks = null)
    {
        _locks = locks;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Every connector worth offering, whichever kind it is.</summary>
    public IReadOnlyList<ICreateConnector> Connectors
    {
        get
        {
            // Unlike SyncAsync, this keeps a sourced connector whose id matches a fixed one, so
            // one id can be listed twice.
            List<ICreateConnector> connectors = [];
            connectors.AddRange(Fixed);
            connectors.AddRange(Sourced());
            return [.. connectors];
        }
    }

    private IReadOnlyList<ICreateConnector> Fixed
    {
        get
        {
            using Lock.Scope scope = _lock.EnterScope();
            // This is a snapshot: a connector added after this returns is not in it.
            return [.. _connectors];
        }
    }

    private IEnumerable<ICreateConnector> Sourced()
    {
        List<Func<IReadOnlyList<ICreateConnector>>> sources;
        using (_lock.EnterScope())
        {
            // Only the list is copied under the lock; the catalogues themselves are called outside
            // it.
            sources = [.. _sources];
        }

        // This is lazy: the sources are asked only when the result is enumerated, and again on
        // every enumeration.
        return sources.SelectMany(source => source());
    }

    /// <summary>
    /// Asks <paramref name="source"/> for its connectors each time one is wanted — for the
    /// catalogues that arrive at run time rather than being fixed at start-up.
    /// </summary>
    public ConnectorRegistry Add(Func<IReadOnlyList<ICreateConnector>> source)
    {
        using (_lock.EnterScope())
        {
            _sources.Add(source);
        }

        return this;
    }

    /// <summary>Registers a connector.</summary>
    /// <remarks>Duplicates are refused rather than wondered about — two connectors with one id is
    /// ambiguous about whose token is sent, and about which sync it belongs to.</remarks>
    /// <exception cref="ArgumentException">A connector with this id is already registered.</exception>
    public ConnectorRegistry Add(ICreateConnector connector)
    {
        using (_lock.EnterScope())
        {
            // Ids compare ordinally, and only against fixed connectors; sourced ones are not
            // checked here.
            if (_connectors.Any(known => known.Id == connector.Id))
            {
                throw new ArgumentException($"A connector '{connector.Id}' is already registered.", nameof(connector));
            }

            _connectors.Add(connector);
        }

        return this;
    }

    /// <summary>Runs every connector's sync pass against the repositories <paramref name="context"/> holds.</summary>
    /// <param name="passWait">How long a pass waits for one of the <i>same</i> connector that is already running.
    /// Others are never waited for.</param>
    /// <remarks>
    /// A sourced connector with the id of a fixed one is not run. A connector that needs Microsoft 365
    /// is not run while nobody is signed in to it.
    /// </remarks>
    public async Task<IReadOnlyList<ConnectorOutcome>> SyncAsync(ConnectorContext context, CancellationToken cancellationToken, TimeSpan? passWait = null)
    {
        List<ConnectorOutcome> outcomes = [];
        // Fixed connectors run first. Sourced() is enumerated as the loop goes, so the catalogues
        // are asked only after the fixed passes, and each sourced item re-reads Fixed to test its
        // id.
        foreach (ICreateConnector connector in Fixed.Concat(Sourced().Where(sourced => !Fixed.Any(known => known.Id == sourced.Id))))
        {
            // A skipped connector still gets an outcome, with neither result nor exception, and
            // keeps its last-synced time.
            if (connector.NeedsMicrosoft365 && !context.SignedInToMicrosoft365)
            {
                outcomes.Add(Stamped(new ConnectorOutcome(connector, null, null)));
                continue;
            }

            // Only cancellation of this call's own token escapes the catch below and ends the run.
            // Any other OperationCanceledException counts as this connector failing.
            try
            {
                // Passes run one after another, so a slow connector delays the ones after it.
                ConnectorResult result = await PassAsync(connector, context, passWait ?? PassWait, cancellationToken).ConfigureAwait(false);
                outcomes.Add(Stamped(new ConnectorOutcome(connector, result, null)));
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // One connector's failure does not stop the others; its last synced copy stays in
                // use, and the outcome says which connector fell over and why.
                Log.Warn($"The {connector.Label} sync failed; its last synced copy stays in use.", exception);
                outcomes.Add(Stamped(new ConnectorOutcome(connector, null, exception)));
            }
        }

        return outcomes;
    }

    /// <summary>
    /// Runs one connector's pass. When lock files are configured, only one pass of the same connector
    /// runs at a time, and a second one waits up to <paramref name="wait"/> for the first.
    /// The lock is released when the pass ends.
    /// </summary>
    private async Task<ConnectorResult> PassAsync(ICreateConnector connector, ConnectorContext context, TimeSpan wait, CancellationToken cancellationToken)
    {
        if (_locks is null)
        {
            return await connector.SyncAsync(context, cancellationToken).ConfigureAwait(false);
        }

        using StoreLock? held = await StoreLock.HoldAsync(LockFor(connector.Id), wait, cancellationToken).ConfigureAwait(false);
        // The lock is held across the whole pass and released by the using when it ends, whether
        // the pass returns or throws.
        return await connector.SyncAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One lock file per connector, so that two passes of the same connector wait for the <em>same</em> one.
    /// </summary>
    internal string LockFor(string connectorId) => Path.Combine(_locks!, $"sync-{new string(connectorId.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray())}");

    /// <summary>Remembers when this connector last reached its repository, and says it the next
    /// time it does not — which is the same question asked two ways. Failures and skips do not
    /// move it: they are the reason it keeps saying.</summary>
    private ConnectorOutcome Stamped(ConnectorOutcome outcome)
    {
        using (_lock.EnterScope())
        {
            if (outcome.Result is { Synced: true })
            {
                // Only a result with Synced true moves the stamp; skips and failures leave the
                // earlier time.
                _lastSynced[outcome.Connector.Id] = _clock.GetLocalNow();
            }

            // E.g. a success at 09:00, then a failure at 10:00: the failure's outcome carries
            // LastSynced 09:00. A connector that has never synced gets none.
            return _lastSynced.TryGetValue(outcome.Connector.Id, out DateTimeOffset when)
                ? outcome with { LastSynced = when }
                : outcome;
        }
    }
}
