/*
 * Maps each settings command, by its JSON key, to the type of payload it carries. The dots in
 * names such as "app.quit" are part of the key, not nested objects. Commands typed object carry no
 * fixed payload shape, while the others fix it to a bool, a string or a named type.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaCommands
{
    [JsonProperty("app.finishGetStarted", NullValueHandling = NullValueHandling.Ignore)]
    object AppFinishGetStarted { get; set; }

    [JsonProperty("app.lookForFirmLibrary", NullValueHandling = NullValueHandling.Ignore)]
    object AppLookForFirmLibrary { get; set; }

    [JsonProperty("app.openFolder", NullValueHandling = NullValueHandling.Ignore)]
    ECreateFolder AppOpenFolder { get; set; }

    [JsonProperty("app.openWord", NullValueHandling = NullValueHandling.Ignore)]
    object AppOpenWord { get; set; }

    [JsonProperty("app.quit", NullValueHandling = NullValueHandling.Ignore)]
    object AppQuit { get; set; }

    [JsonProperty("app.ready", NullValueHandling = NullValueHandling.Ignore)]
    object AppReady { get; set; }

    [JsonProperty("app.restart", NullValueHandling = NullValueHandling.Ignore)]
    object AppRestart { get; set; }

    [JsonProperty("app.restartToUpdate", NullValueHandling = NullValueHandling.Ignore)]
    object AppRestartToUpdate { get; set; }

    [JsonProperty("settings.setDirectorySource", NullValueHandling = NullValueHandling.Ignore)]
    ECreateDirectorySource SettingsSetDirectorySource { get; set; }

    [JsonProperty("settings.setDocumentAnswers", NullValueHandling = NullValueHandling.Ignore)]
    ECreateDocumentAnswers SettingsSetDocumentAnswers { get; set; }

    /// <summary>
    /// The four bool commands are value types, so NullValueHandling.Ignore never drops them, and
    /// serializing an instance always writes all four keys, false included.
    /// </summary>
    [JsonProperty("settings.setErrorReports", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsSetErrorReports { get; set; }

    /// <summary>
    /// This is the only string-typed command, and it is left out of the JSON when null.
    /// </summary>
    [JsonProperty("settings.setFiling", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsSetFiling { get; set; }

    [JsonProperty("settings.setStartWithWindows", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsSetStartWithWindows { get; set; }

    [JsonProperty("settings.setUsageStatistics", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsSetUsageStatistics { get; set; }
}
