using Lornetec.HttpListener.Create.Telemetry;
using log4net;
using System;

namespace WellaNor.App;

/// <summary>
/// Passes each telemetry event to every sender in turn. A sender that
/// throws is logged and skipped, and the next sender still takes the event.
/// </summary>
internal sealed class FanOut(params ITelemetrySender[] senders) : ITelemetrySender
{
    static readonly ILog log = LogManager.GetLogger(typeof(FanOut));
    ITelemetrySender[] senders = senders;

    public void Send(SentTelemetry telemetry)
    {
        // Senders take the event in array order.
        foreach (ITelemetrySender sender in senders)
        {
            try
            {
                sender.Send(telemetry);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, without its message or stack.
                log.Warn($"A telemetry sender did not take {telemetry.Name} ({ex.GetType().Name})");
            }
        }
    }
}
