/*
 * Gives the page a value under its state key with no set command, read afresh through the given
 * function on each call.
 */
using Newtonsoft.Json.Linq;

namespace Lornetec.WebFrame.Abstractions.Settings;

/// <summary>A value the page shows and cannot change.</summary>
public sealed class ReadOnlySetting<T>(string stateKey, Func<T> read) : ISetting
{
    public string StateKey => stateKey;

    public string? SetCommand => null;

    public object? Read() => read();

    public void Write(JToken? value) =>
        throw new InvalidOperationException($"'{stateKey}' cannot be changed.");
}
