using System.Collections.Concurrent;

namespace Lornetec.WebFrame.PreWarm;

/// <summary>
/// The hosts started ahead of time, one per app name; a later registration replaces the earlier.
/// </summary>
public sealed class WebFramePreWarmRegistry
{
    private readonly ConcurrentDictionary<string, PreWarmedHostToken> _tokens = new();

    public void Register(string appName, PreWarmedHostToken token) => _tokens[appName] = token;
}
