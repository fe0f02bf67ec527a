/*
 * Runs a named-pipe server and client in one process and checks that messages pushed by the client
 * reach the server's handler in the order they were sent. Both ends take their pipe name from a
 * SessionPipeNameProvider over the same config, so they meet on one pipe. The handler collects
 * into a BlockingCollection, which the test drains with a timeout.
 */
using System.Collections.Concurrent;
using Lornetec.Ipc.NamedPipe;

namespace Lornetec.AppHost.Tests;

public class NamedPipeTests
{
    private sealed class TestPipeConfig : INamedPipeConfig
    {
        /// <summary>
        /// A fresh GUID for each config keeps repeated or parallel runs from connecting to each
        /// other's pipe.
        /// </summary>
        public string PipeName { get; } = "lornetec-test-" + Guid.NewGuid().ToString("N");

        // Named events are Windows-only; the server signals none here.
        public string ServerReadyEventName => "";
    }

    private sealed class Collecting : IIpcMessageHandler
    {
        public BlockingCollection<string> Messages { get; } = new();

        public Task HandleMessage(string message)
        {
            Messages.Add(message);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public void Messages_pushed_by_a_client_reach_the_server_handler_in_turn()
    {
        var config = new TestPipeConfig();
        var handler = new Collecting();
        new NamedPipeServer(handler, new SessionPipeNameProvider(config), config, null).Run();

        var client = new NamedPipeClient(new SessionPipeNameProvider(config), config);
        client.PushMessage("wellanor://settings");
        client.PushMessage("wellanor://template-library");

        // Each TryTake waits up to ten seconds, since the handler may be called only after
        // PushMessage has returned.
        Assert.True(handler.Messages.TryTake(out string? first, TimeSpan.FromSeconds(10)));
        Assert.Equal("wellanor://settings", first);
        Assert.True(handler.Messages.TryTake(out string? second, TimeSpan.FromSeconds(10)));
        Assert.Equal("wellanor://template-library", second);
    }
}
