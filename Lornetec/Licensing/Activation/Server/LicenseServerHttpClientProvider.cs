namespace Lornetec.Licensing.Activation.Server;

/// <summary>
/// A client for the licence server at the address given, or at the address in the
/// <see cref="AddressSetting"/> environment setting. With no address set there is no server to
/// ask, and every call fails to connect.
/// </summary>
public sealed class LicenseServerHttpClientProvider : IHttpClientProvider
{
    /// <summary>The setting that holds the licence server's address.</summary>
    public const string AddressSetting = "LORNETEC_LICENSE_SERVER";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _client;

    public LicenseServerHttpClientProvider() : this(Environment.GetEnvironmentVariable(AddressSetting))
    {
    }

    public LicenseServerHttpClientProvider(string? address)
    {
        _client = new HttpClient { Timeout = Timeout };
        if (Uri.TryCreate(address, UriKind.Absolute, out Uri? server))
        {
            _client.BaseAddress = server;
        }
    }

    public HttpClient GetClient() => _client;
}
