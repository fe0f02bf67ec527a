using System.Collections.Concurrent;
using log4net;
using Lornetec.WebFrame.Abstractions.Queries;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lornetec.WebFrame.Abstractions.Transport;

/// <summary>
/// One window's end of the bridge to its page. The page's frame hands each message the page posts to
/// <see cref="ReceiveAsync"/> and sends on whatever this passes to the send delegate; both are JSON
/// objects:
/// <list type="bullet">
/// <item>from the page: <c>{"kind":"query","id":…,"name":…,"payload":…}</c> and
/// <c>{"kind":"command","name":…,"payload":…}</c>;</item>
/// <item>to the page: <c>{"kind":"answer","id":…,"result":…}</c>, <c>{"kind":"refusal","id":…,"error":…}</c>,
/// <c>{"kind":"event","name":…,"payload":…}</c> and <c>{"kind":"state","key":…,"value":…}</c>.</item>
/// </list>
/// A query is answered with its handler's result, or refused with the message of what it threw.
/// </summary>
public sealed class TransportHost
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(TransportHost));

    private readonly Action<string> _send;
    private readonly ConcurrentDictionary<string, Func<JToken?, QueryContext, Task<JToken?>>> _queries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Action<JToken?>> _commands = new(StringComparer.Ordinal);

    /// <param name="send">Sends one message, as JSON text, to the page.</param>
    public TransportHost(Action<string> send)
    {
        _send = send;
    }

    /// <summary>Runs <paramref name="handler"/> whenever the page sends the command by that name.
    /// Disposing the result removes it again.</summary>
    public IDisposable OnCommand(string name, Action<JToken?> handler)
    {
        if (!_commands.TryAdd(name, handler))
        {
            throw new InvalidOperationException($"The command '{name}' is already handled.");
        }
        return new Registration(() => _commands.TryRemove(new KeyValuePair<string, Action<JToken?>>(name, handler)));
    }

    /// <summary>Answers the query by that name with <paramref name="handler"/>.</summary>
    public void RegisterQuery(string name, Func<JToken?, QueryContext, Task<JToken?>> handler)
    {
        if (!_queries.TryAdd(name, handler))
        {
            throw new InvalidOperationException($"The query '{name}' is already answered.");
        }
    }

    /// <summary>Sends an event to the page.</summary>
    public void PushEvent(string name, object? payload) =>
        Send(new JObject { ["kind"] = "event", ["name"] = name, ["payload"] = ToToken(payload) });

    /// <summary>Sends a state value to the page.</summary>
    public void PushState(string key, object? value) =>
        Send(new JObject { ["kind"] = "state", ["key"] = key, ["value"] = ToToken(value) });

    /// <summary>
    /// Routes one message from the page by its kind and name. A query is answered (or refused) once
    /// its handler finishes; a command's failure is logged, as the page waits on no answer.
    /// </summary>
    public async Task ReceiveAsync(string message)
    {
        JObject received;
        try
        {
            received = JObject.Parse(message);
        }
        catch (JsonException error)
        {
            Log.Warn("A message from the page was not JSON", error);
            return;
        }
        string? name = received.Value<string>("name");
        JToken? payload = received["payload"];
        switch (received.Value<string>("kind"))
        {
            case "query":
                await AnswerAsync(received["id"], name, payload).ConfigureAwait(false);
                break;
            case "command" when name is not null && _commands.TryGetValue(name, out Action<JToken?>? command):
                try
                {
                    command(payload);
                }
                catch (Exception error)
                {
                    Log.Warn($"The command '{name}' failed", error);
                }
                break;
            default:
                Log.Debug($"Nothing handles the {received.Value<string>("kind")} '{name}'");
                break;
        }
    }

    private async Task AnswerAsync(JToken? id, string? name, JToken? payload)
    {
        if (name is null || !_queries.TryGetValue(name, out var handler))
        {
            Refuse(id, $"There is no query '{name}'.");
            return;
        }
        try
        {
            JToken? result = await handler(payload, new QueryContext(name)).ConfigureAwait(false);
            Send(new JObject { ["kind"] = "answer", ["id"] = id?.DeepClone(), ["result"] = result ?? JValue.CreateNull() });
        }
        catch (Exception error)
        {
            Refuse(id, error.Message);
        }
    }

    private void Refuse(JToken? id, string error) =>
        Send(new JObject { ["kind"] = "refusal", ["id"] = id?.DeepClone(), ["error"] = error });

    private void Send(JObject message) => _send(message.ToString(Formatting.None));

    /// <summary>A value as JSON: a token as it is, null as JSON null, anything else as Newtonsoft writes it.</summary>
    internal static JToken ToToken(object? value) => value switch
    {
        null => JValue.CreateNull(),
        JToken token => token,
        _ => JToken.FromObject(value),
    };

    private sealed class Registration(Action remove) : IDisposable
    {
        public void Dispose() => remove();
    }
}
