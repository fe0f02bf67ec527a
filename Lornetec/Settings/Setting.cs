namespace Lornetec.Settings;

/// <summary>
/// One named setting of a <see cref="SettingsNamespace"/>: read from the policy tier first (where the
/// firm's policy pins it, it is read-only), then the machine tier, then the user tier, then its
/// default, as its <see cref="TierScope"/> allows.
/// </summary>
public abstract class Setting<T>
{
    private readonly string _path;
    private readonly string _name;
    private readonly T _default;
    private readonly TierScope _scope;
    private readonly bool _periodic;
    /// <summary>The last reading, boxed so that a reader on another thread sees all of it or none.</summary>
    private Tuple<T, bool>? _loaded;

    private protected Setting(string path, string name, T defaultValue, TierScope scope, bool periodic)
    {
        _path = path;
        _name = name;
        _default = defaultValue;
        _scope = scope;
        _periodic = periodic;
    }

    /// <summary>The value in force. Set, it is written to the user tier where the scope has one,
    /// else to the machine tier; a value the policy pins cannot be set.</summary>
    public T Value
    {
        get => Load().Value;
        set
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException($@"{_path}\{_name} is set by policy.");
            }
            SettingsStore.Write(_scope.HasFlag(TierScope.User) ? SettingTier.User : SettingTier.Machine, _path, _name, ToStored(value));
            _loaded = Tuple.Create(value, false);
        }
    }

    /// <summary>Whether the firm's policy pins the value.</summary>
    public bool IsReadOnly => Load().Pinned;

    /// <summary>Reads the tiers; a periodic setting every time, any other once.</summary>
    private (T Value, bool Pinned) Load()
    {
        if (!_periodic && _loaded is { } loaded)
        {
            return (loaded.Item1, loaded.Item2);
        }
        (T Value, bool Pinned) read = (_default, false);
        foreach ((TierScope allowed, SettingTier tier) in new[]
            { (TierScope.Policy, SettingTier.Policy), (TierScope.Machine, SettingTier.Machine), (TierScope.User, SettingTier.User) })
        {
            if (_scope.HasFlag(allowed) && SettingsStore.Read(tier, _path, _name) is { } stored && TryParse(stored, out T value))
            {
                read = (value, tier == SettingTier.Policy);
                break;
            }
        }
        _loaded = Tuple.Create(read.Value, read.Pinned);
        return read;
    }

    /// <summary>The stored form of a value read back into the setting's type; false where it does not fit.</summary>
    private protected abstract bool TryParse(object stored, out T value);

    /// <summary>The value in the form the store keeps.</summary>
    private protected abstract object ToStored(T value);
}
