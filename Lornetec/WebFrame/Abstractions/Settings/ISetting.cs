using Newtonsoft.Json.Linq;

namespace Lornetec.WebFrame.Abstractions.Settings;

/// <summary>One value a window's page shows, under its state key, and where it may be changed, the
/// command the page sends to change it.</summary>
public interface ISetting
{
    string StateKey { get; }

    /// <summary>The command that sets the value; null where the page may not change it.</summary>
    string? SetCommand { get; }

    /// <summary>The value as the page shows it.</summary>
    object? Read();

    /// <summary>Sets the value from what the page sent.</summary>
    void Write(JToken? value);
}
