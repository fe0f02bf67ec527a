/*
 * Sends one JSON POST per call and turns every handled outcome into an ActivationResponse rather
 * than an exception. A missing base address, a network failure or a timeout becomes
 * CouldNotConnect. A success status with string licence and signature fields becomes an issued
 * licence. Anything else is mapped from the HTTP status. No signature is checked here; the caller
 * decides what to keep.
 */
using System.Net;
using System.Text;
using Lornetec.Licensing.Activation.Activator;
using Lornetec.Licensing.Store;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lornetec.Licensing.Activation.Server;

/// <summary>
/// Talks to the licence server: POSTs JSON to <c>v1/{action}</c> (activate, renew, trial,
/// deactivate) and turns the answer into an <see cref="ActivationResponse"/>. A licence is issued
/// as <c>{"licence": text, "signature": base64}</c>; a refusal is an HTTP error with
/// <c>{"message": ...}</c>, its status telling why.
/// </summary>
public sealed class LicenseServerClient
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(LicenseServerClient));

    private readonly IHttpClientProvider _http;

    public LicenseServerClient(IHttpClientProvider http) => _http = http;

    public async Task<ActivationResponse> SendAsync(string action, object request)
    {
        HttpClient client = _http.GetClient();
        // With no base address the relative path cannot be resolved, so no request is sent.
        if (client.BaseAddress is null)
        {
            return ActivationResponse.Failed(ActivationErrorType.CouldNotConnect, "No licence server is set up on this computer.");
        }

        HttpResponseMessage answer;
        string body;
        try
        {
            using StringContent content = new(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            answer = await client.PostAsync($"v1/{action}", content).ConfigureAwait(false);
            body = await answer.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports an elapsed timeout as TaskCanceledException, so timeouts end up
            // here as well.
            Log.Warn($"The licence server could not be reached for {action}.", exception);
            return ActivationResponse.Failed(ActivationErrorType.CouldNotConnect, "The licence server could not be reached. Check the connection and try again.");
        }

        using (answer)
        {
            // A body that is not a JSON object gives null, and every field test below then fails
            // through the null-conditional operators.
            JObject? json = TryParse(body);
            // Both fields must be JSON strings. A 200 whose licence is a number or is missing
            // falls through to the switch and comes back as Other.
            if (answer.IsSuccessStatusCode &&
                json?["licence"]?.Type == JTokenType.String && json["signature"]?.Type == JTokenType.String)
            {
                return ActivationResponse.Issued(new StoredLicense((string)json["licence"]!, (string)json["signature"]!));
            }

            // A string message from the server replaces the built-in text for every status.
            string? message = json?["message"]?.Type == JTokenType.String ? (string?)json["message"] : null;
            Log.Info($"The licence server refused {action}: {(int)answer.StatusCode} {message}");
            // Example: 410 with {"message":"Ended"} gives LicenseExpired with the text Ended. A
            // 500 with an empty body gives Other with the default text.
            return answer.StatusCode switch
            {
                HttpStatusCode.NotFound => ActivationResponse.Failed(ActivationErrorType.LicenseKeyRecordNotFound,
                    message ?? "The licence server has no licence for this product key."),
                HttpStatusCode.Forbidden => ActivationResponse.Failed(ActivationErrorType.LicenseKeyUnauthorisedForProduct,
                    message ?? "This product key is for another product."),
                HttpStatusCode.Gone => ActivationResponse.Failed(ActivationErrorType.LicenseExpired,
                    message ?? "The subscription for this product key has ended."),
                HttpStatusCode.TooManyRequests => ActivationResponse.Failed(ActivationErrorType.TooMuchConnectionAttempts,
                    message ?? "Too many attempts; try again later."),
                _ => ActivationResponse.Failed(ActivationErrorType.Other,
                    message ?? "The licence server did not issue a licence."),
            };
        }
    }

    /// <summary>
    /// Any JsonException, including one from an empty body or a top-level array, yields null.
    /// </summary>
    private static JObject? TryParse(string body)
    {
        try
        {
            return JObject.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
