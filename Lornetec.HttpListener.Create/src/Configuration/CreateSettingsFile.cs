using System;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>
    /// Resolves what Create is actually set to, and where that answer came from.
    ///
    /// <para>
    /// Order: a value pinned by policy wins; then, for filing where the firm lets lawyers
    /// choose, the per-user file; then the firm settings file; then the per-user file;
    /// failing that, the value compiled into the build.
    /// </para>
    /// </summary>
    public sealed class CreateSettingsFile : ICreateSettings
    {
        private readonly ICreatePolicy _policy;
        private readonly UserSettingsFile _file;
        private readonly IReadOnlyDictionary<string, string> _defaults;

        public CreateSettingsFile(ICreatePolicy policy, string path, IReadOnlyDictionary<string, string> defaults = null, string firmPath = null)
        {
            _policy = policy;
            _defaults = defaults;
            _firmPath = firmPath;
            _file = new UserSettingsFile(path);
        }

        /// <summary>The firm settings read from the firm file, or null when there is none.</summary>
        public FirmSettingsDocument Firm => _firmPath is null ? null : FirmSettings.Read(_firmPath);
        public string Get(string key) => Resolve(key).Value;
        /// <summary>
        /// Only the policy is consulted here, never the firm file or the user file.
        /// </summary>
        public bool IsPinned(string key) => _policy.Pinned(key) != null;
        public SettingSource SourceOf(string key) => Resolve(key).Source;

        private (string Value, SettingSource Source) Resolve(string key)
        {
            var pinned = _policy.Pinned(key);
            if (pinned != null)
                return (pinned, SettingSource.Policy);

            // For filing, a per-user value wins over the firm value only when the firm lets
            // lawyers choose. Otherwise the lookup falls through and may still reach the user file
            // below.
            if (key == "filing")
            {
                var mine = _file.Read(key);
                if (mine != null && CreateSettingKeys.LawyersChooseFiling(Firm))
                    return (mine, SettingSource.User);
            }

            // Only keys in Settable are taken from the firm file. A blank value falls through, and
            // a kept value is trimmed. Firm re-reads the file on every access.
            if (FirmSettings.Settable.ContainsKey(key) && Firm?.Settings.TryGetValue(key, out var theirs) == true && !string.IsNullOrWhiteSpace(theirs))
                return (theirs.Trim(), SettingSource.Firm);

            // The per-user file is never consulted for the document answers.
            if (key != "documentAnswers" && _file.Read(key) is { } userValue)
                return (userValue, SettingSource.User);

            // The build defaults may be null.
            if (_defaults != null && _defaults.TryGetValue(key, out var built))
                return (built, SettingSource.BuildDefault);

            // Unknown everywhere gives a null value with source None.
            return (null, SettingSource.None);
        }
        private readonly string _firmPath;
    }
}
