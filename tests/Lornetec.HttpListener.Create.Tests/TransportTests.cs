/*
 * Checks how a TransportHost passes incoming JSON query messages to handlers registered through
 * KeptAliveQuery, and what it writes back through the send callback given to its constructor.
 * Every outgoing message is parsed into _sent, so the assertions read each reply's kind, id,
 * result and error fields in the order the replies were sent.
 */
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions.Transport;
using Newtonsoft.Json.Linq;

namespace Lornetec.HttpListener.Create.Tests;

public class TransportTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test starts with an empty list.
    /// </summary>
    private readonly List<JObject> _sent = new();

    private TransportHost Host() => new(message => _sent.Add(JObject.Parse(message)));

    [Fact]
    public async Task KeptAliveQueryIsAnsweredByNameWithItsResult()
    {
        TransportHost transport = Host();
        KeptAliveQuery.Register(transport, "app.echo", payload => Task.FromResult<object>(new { said = payload.Value<string>() }));

        // The reply's id has to equal the query's id 7, and the handler receives the payload
        // "hello" as a token that it reads as a string.
        await transport.ReceiveAsync("""{"kind":"query","id":7,"name":"app.echo","payload":"hello"}""");

        JObject answer = Assert.Single(_sent);
        Assert.Equal("answer", answer.Value<string>("kind"));
        Assert.Equal(7, answer.Value<int>("id"));
        Assert.Equal("hello", answer["result"]!.Value<string>("said"));
    }

    [Fact]
    public async Task QueriesThatThrowOrThatNobodyAnswersAreRefused()
    {
        TransportHost transport = Host();
        KeptAliveQuery.Register(transport, "app.fail", _ => throw new InvalidOperationException("not now"));
        KeptAliveQuery.Register(transport, "app.late", _ => Task.FromException<object>(new TimeoutException("too late")));

        await transport.ReceiveAsync("""{"kind":"query","id":1,"name":"app.fail"}""");
        await transport.ReceiveAsync("""{"kind":"query","id":2,"name":"app.late"}""");
        await transport.ReceiveAsync("""{"kind":"query","id":3,"name":"app.nobody"}""");

        // A synchronous throw, a faulted task and an unregistered name each produce a refusal. The
        // error text is the exception message or the no-query text, and refusals come in arrival
        // order.
        Assert.All(_sent, message => Assert.Equal("refusal", message.Value<string>("kind")));
        Assert.Equal(new[] { "not now", "too late", "There is no query 'app.nobody'." }, _sent.Select(message => message.Value<string>("error")));
        // Registering a name that is already taken throws.
        Assert.Throws<InvalidOperationException>(() => KeptAliveQuery.Register(transport, "app.fail", _ => Task.FromResult<object>(1)));
    }
}
