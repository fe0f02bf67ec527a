using System.Threading;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;
using log4net;

namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>
/// Sends telemetry events shaped by the catalogue, against the clock, the sender and the current
/// context the host supplies. A failure while describing or sending is logged and swallowed.
/// </summary>
public sealed class CreateTelemetry : ICreateTelemetry
{
  /// <summary>How many sends are remembered.</summary>
  public const int RecentLimit = 50;

  private readonly ITelemetrySender _sender;
  private readonly Func<TelemetrySwitch, bool> _on;
  private readonly Func<TelemetryContext> _context;
  private readonly TimeProvider _clock;

  /// <summary>
  /// First 12 of the 32 hex digits of a fresh GUID in "N" form. It stays fixed for this instance
  /// and goes on every send, so one session's sends can be grouped.
  /// </summary>
  private readonly string _session = Guid.NewGuid().ToString("N")[..12];

  /// <summary>
  /// Newest at the front and oldest dropped from the back, both in constant time. Every access goes
  /// through _lock.
  /// </summary>
  private readonly LinkedList<SentTelemetry> _recent = new();
  private readonly Lock _lock = new();

  public CreateTelemetry(ITelemetrySender sender, Func<TelemetrySwitch, bool> on,
      Func<TelemetryContext> context, TimeProvider clock)
  {
    _sender = sender;
    _on = on;
    _context = context;
    _clock = clock;
  }

  /// <summary>
  /// The most recent sends, newest first.
  /// </summary>
  public IReadOnlyList<SentTelemetry> Recent
  {
    get
    {
      // Copied under the lock, so callers hold a snapshot that later sends do not change.
      lock (_lock) return [.. _recent];
    }
  }

  /// <summary>A send happened.</summary>
  public event Action? Sent;

  /// <summary>
  /// A desktop-side event. Dropped where its category is off.
  /// </summary>
  public void Track(TelemetryEvent telemetryEvent) => Send(telemetryEvent, surface: "desktop");

  /// <summary>
  /// Offered by the pane: accepted only for an event the catalogue says comes from a pane.
  /// </summary>
  public bool TrackFromPane(TelemetryEvent telemetryEvent)
  {
    // Refuses unknown names as well as known events that are not marked as coming from a pane.
    if (!TelemetryCatalogue.ByName.TryGetValue(telemetryEvent.Name, out var spec) || !spec.FromPane)
      return false;

    Send(telemetryEvent, surface: "pane");
    return true;
  }

  /// <summary>
  /// A page error from the pane, shaped to the catalogue here. At most eight frames.
  /// </summary>
  public void TrackPaneError(string stage, string type, IReadOnlyList<string> components)
  {
    // Only components that name a script are kept, eight of those at most.
    var own = components.Select(CodeNames.Script).OfType<CodeNames>().Take(8).ToList();

    // Example: 12 components of which 9 name a script give 8 frames and others = 12 - 8 = 4.
    // Frames is null when none name a script.
    Send(TelemetryEvent.Of("Error", ("area", "pane"), ("stage", CodeNames.Identifier(stage)),
            ("type", CodeNames.Script(type)), ("frames",
                own.Count > 0 ? CodeNames.Of(own) : null),
            ("others", components.Count - own.Count), ("handled", true)), surface: "pane");
  }

  /// <summary>A caught failure, sent where the errors category is on.</summary>
  public void Error(Exception exception, string area, string? stage = null, bool handled = false)
  {
    try
    {
      // Checked before Describe runs, so nothing is described while errors are off. The catch
      // covers Describe and _on; Send swallows its own failures.
      if (_on(TelemetrySwitch.Errors))
        Send(TelemetryErrors.Describe(exception, area, stage, handled), surface: "desktop");
    }
    catch (Exception ex)
    {
      Log.Warn("Telemetry could not describe an error; nothing was sent", ex);
    }
  }

  /// <summary>The one shaping-and-sending path both directions and the error describer share.</summary>
  private void Send(TelemetryEvent telemetryEvent, string surface)
  {
    try
    {
      // An unknown name or a stream that is off is dropped silently: nothing is logged, remembered
      // or sent.
      if (!TelemetryCatalogue.ByName.TryGetValue(telemetryEvent.Name, out var spec)
          || !_on(spec.Stream))
        return;

      var current = _context();
      var outgoing = TelemetrySanitiser.Sanitise(telemetryEvent, current.Secret);
      // The sanitiser can reject a whole event; then nothing is recorded or sent.
      if (outgoing is null)
        return;

      // Added after sanitising, so common properties, firm and session overwrite any same-named
      // property of the event.
      AddCommon(outgoing, current, surface);

      var sent = new SentTelemetry(spec.Name, _clock.GetUtcNow(), outgoing);
      lock (_lock)
      {
        // Recorded before sending, so a send that throws still shows in Recent.
        _recent.AddFirst(sent);
        while (_recent.Count > RecentLimit)
          _recent.RemoveLast();
      }

      _sender.Send(sent);
      // Raised outside the lock. A throwing handler lands in the catch below and is logged as
      // dropped although the event was already sent.
      Sent?.Invoke();
    }
    catch (Exception ex)
    {
      Log.Warn($"Telemetry event {telemetryEvent.Name} was dropped", ex);
    }
  }

  /// <summary>
  /// Common properties, added after the catalogue's own pass.
  /// </summary>
  private void AddCommon(Dictionary<string, string> properties, TelemetryContext current,
      string surface)
  {
    var values = new Dictionary<string, object?>(StringComparer.Ordinal)
    {
      ["channel"] = current.Channel,
      ["version"] = current.Version,
      ["surface"] = surface,
      ["connections"] = current.Connections,
    };

    foreach (var property in TelemetryCatalogue.Common)
    {
      // Every Common property must be one of the four names above. Any other name throws here, and
      // Send's catch drops the whole event.
      var value = TelemetrySanitiser.Value(property, values[property.Name], current.Secret);
      if (value is not null)
        properties[property.Name] = value;
    }

    // Added only when FirmId parses as a GUID, and always written in hyphenated "D" form.
    // Otherwise there is no firm property.
    if (Guid.TryParse(current.FirmId, out var firm))
      properties["firm"] = firm.ToString("D");

    properties["session"] = _session;
  }

  private static readonly ILog Log = LogManager.GetLogger(typeof(CreateTelemetry));
}
