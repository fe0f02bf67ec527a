namespace Lornetec.Licensing.Activation.Server;

/// <summary>The HTTP client the licence server is called with; its base address is the server's.</summary>
public interface IHttpClientProvider
{
    HttpClient GetClient();
}
