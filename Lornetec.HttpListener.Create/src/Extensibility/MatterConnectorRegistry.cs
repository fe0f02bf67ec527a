/*
 * Indexes matter connectors by their System name, compared case-sensitively and ordinally,
 * rejecting duplicates when built; For looks one up and returns null where none matches.
 */
using System;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Extensibility;

public sealed class MatterConnectorRegistry
{
    private readonly Dictionary<string, IMatterConnector> _bySystem = new(StringComparer.Ordinal);

    public MatterConnectorRegistry(IEnumerable<IMatterConnector> connectors)
    {
        foreach (var connector in connectors)
        {
            // A second connector with the same System makes TryAdd fail, so construction throws
            // instead of letting the later one replace the earlier.
            if (!_bySystem.TryAdd(connector.System, connector))
                throw new ArgumentException(
                    $"A matter connector for '{connector.System}' is already registered.",
                    nameof(connectors));
        }
    }

    public IReadOnlyCollection<IMatterConnector> All => _bySystem.Values;

    public IMatterConnector? For(string system)
    {
        return _bySystem.GetValueOrDefault(system);
    }
}
