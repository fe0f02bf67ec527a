namespace Lornetec.HttpListener.Common;

/// <summary>
/// The outcome of starting a listener: running, or an error with the reason.
/// </summary>
public sealed class HttpListenerServiceResponse
{
    private HttpListenerServiceResponse(bool success, string? errorMessage)
    {
        Success = success;
        ErrorMessage = errorMessage;
    }

    public bool Success { get; }

    /// <summary>Null when the listener is running.</summary>
    public string? ErrorMessage { get; }

    public static HttpListenerServiceResponse CreateRunning() => new(true, null);

    public static HttpListenerServiceResponse CreateError(string message) => new(false, message);
}
