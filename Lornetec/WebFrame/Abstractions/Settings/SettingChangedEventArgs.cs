namespace Lornetec.WebFrame.Abstractions.Settings;

/// <summary>Which setting the page changed.</summary>
public sealed class SettingChangedEventArgs(string stateKey) : EventArgs
{
    public string StateKey => stateKey;
}
