using System.Net;

namespace Lornetec.Utilities.NetStandard.Utilities;

/// <summary>
///     Holds back every Graph request while the service has asked to wait: a 429 or 503 with
///     Retry-After sets a pause that all later requests through any client honour.
/// </summary>
public sealed class RateLimitHandler : DelegatingHandler
{
    private static readonly Lock Gate = new();
    private static DateTimeOffset resumeAt = DateTimeOffset.MinValue;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        TimeSpan wait;
        lock (Gate) wait = resumeAt - DateTimeOffset.UtcNow;
        if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken).ConfigureAwait(false);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable
            && response.Headers.RetryAfter is { } retry)
        {
            var until = retry.Date ?? DateTimeOffset.UtcNow + (retry.Delta ?? TimeSpan.Zero);
            lock (Gate) if (until > resumeAt) resumeAt = until;
        }
        return response;
    }
}
