namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>
    /// The settings every long-running program reads, named instead of restated.
    /// </summary>
    public interface ICreateSettings
    {
        string Get(string key);
        /// <summary>
        /// The default SourceOf is built only on Get and IsPinned. It can report Policy, User or
        /// None, but never Firm or BuildDefault.
        /// </summary>
        bool IsPinned(string key);

        /// <summary>Where the answer is coming from.</summary>
        SettingSource SourceOf(string key) =>
            IsPinned(key) ? SettingSource.Policy :
            Get(key) != null ? SettingSource.User : SettingSource.None;

        /// <summary>
        /// What the firm settled as its values. Null where no firm settings are available.
        /// </summary>
        FirmSettingsDocument Firm => null;
    }
}
