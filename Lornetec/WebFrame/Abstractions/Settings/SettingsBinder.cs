using log4net;
using Lornetec.WebFrame.Abstractions.Transport;

namespace Lornetec.WebFrame.Abstractions.Settings;

/// <summary>
/// Binds a window's settings to its page: pushes each value under its state key (all of them when the
/// page says <c>app.ready</c>), and sets a value when the page sends its set command, then pushes it again
/// and raises <see cref="OnSettingChanged"/>.
/// </summary>
public sealed class SettingsBinder : IDisposable
{
    /// <summary>What the page sends once it is loaded and listening.</summary>
    private const string Ready = "app.ready";

    private static readonly ILog Log = LogManager.GetLogger(typeof(SettingsBinder));

    private readonly TransportHost _transport;
    private readonly Dictionary<string, ISetting> _settings = new(StringComparer.Ordinal);
    private readonly List<IDisposable> _commands = new();
    private volatile bool _disposed;

    public SettingsBinder(TransportHost transport)
    {
        _transport = transport;
        _commands.Add(transport.OnCommand(Ready, _ => PushAllSettings()));
    }

    /// <summary>Raised after the page changed a setting.</summary>
    public event EventHandler<SettingChangedEventArgs>? OnSettingChanged;

    public void RegisterSettings(IEnumerable<ISetting> settings)
    {
        foreach (ISetting setting in settings)
        {
            _settings.Add(setting.StateKey, setting);
            if (setting.SetCommand is { } command)
            {
                _commands.Add(_transport.OnCommand(command, value =>
                {
                    setting.Write(value);
                    PushSetting(setting.StateKey);
                    OnSettingChanged?.Invoke(this, new SettingChangedEventArgs(setting.StateKey));
                }));
            }
        }
    }

    /// <summary>Sends one setting's current value to the page.</summary>
    public void PushSetting(string stateKey)
    {
        if (_disposed || !_settings.TryGetValue(stateKey, out ISetting? setting))
        {
            return;
        }
        try
        {
            _transport.PushState(stateKey, setting.Read());
        }
        catch (Exception error)
        {
            // One value that cannot be read must not keep the others from the page.
            Log.Warn($"The setting '{stateKey}' could not be shown", error);
        }
    }

    /// <summary>Sends every setting's current value to the page.</summary>
    public void PushAllSettings()
    {
        foreach (string key in _settings.Keys.ToList())
        {
            PushSetting(key);
        }
    }

    /// <summary>Stops pushing and leaves the page's commands unhandled.</summary>
    public void Dispose()
    {
        _disposed = true;
        _commands.ForEach(command => command.Dispose());
        _commands.Clear();
    }
}
