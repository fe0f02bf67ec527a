using Newtonsoft.Json.Linq;

namespace Lornetec.WebFrame.Abstractions.Settings;

/// <summary>A value the page shows and changes with its set command.</summary>
public sealed class Setting<T>(string stateKey, string setCommand, Func<T> read, Action<T> write) : ISetting
{
    public string StateKey => stateKey;

    public string? SetCommand => setCommand;

    public object? Read() => read();

    public void Write(JToken? value) => write(value is null ? default! : value.ToObject<T>()!);
}

/// <summary>A value kept in one form (<typeparamref name="TStored"/>) and shown and set by the page in
/// another (<typeparamref name="TShown"/>).</summary>
public sealed class Setting<TStored, TShown>(string stateKey, string setCommand, Func<TStored> read, Action<TStored> write,
    Func<TStored, TShown> shown, Func<TShown, TStored> stored) : ISetting
{
    public string StateKey => stateKey;

    public string? SetCommand => setCommand;

    public object? Read() => shown(read());

    public void Write(JToken? value) => write(stored(value is null ? default! : value.ToObject<TShown>()!));
}
