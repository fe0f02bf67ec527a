using Lornetec.WebFrame.Abstractions.Transport;
using Newtonsoft.Json.Linq;

namespace Lornetec.WebFrame.Abstractions.Queries;

/// <summary>
/// Answers one named query from a window's page: the request is read from the page's JSON into
/// <typeparamref name="TRequest"/>, and the response goes back as JSON.
/// </summary>
public abstract class QueryHandler<TRequest, TResponse>
{
    private readonly string _name;

    protected QueryHandler(string name)
    {
        _name = name;
    }

    public abstract Task<TResponse> HandleAsync(TRequest request, QueryContext context);

    /// <summary>Answers the query by this handler's name on <paramref name="transport"/>.</summary>
    public void Register(TransportHost transport) =>
        transport.RegisterQuery(_name, async (payload, context) =>
        {
            TRequest request = payload is TRequest token ? token : payload is null ? default! : payload.ToObject<TRequest>()!;
            TResponse response = await HandleAsync(request, context).ConfigureAwait(false);
            return response is null ? null : TransportHost.ToToken(response);
        });
}
