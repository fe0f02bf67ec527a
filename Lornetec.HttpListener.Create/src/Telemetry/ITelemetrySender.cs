/*
 * Hands one finished telemetry record on to be sent.
 */
namespace Lornetec.HttpListener.Create.Telemetry;

public interface ITelemetrySender
{
    void Send(SentTelemetry telemetry);
}
