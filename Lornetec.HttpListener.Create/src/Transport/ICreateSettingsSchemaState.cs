/*
 * Describes one flat snapshot of application state and user settings. Each dotted name, such as
 * app.about or settings.filing, is a single literal JSON key and not a nested path. The app.*
 * members carry runtime information: licence, connections, libraries, syncs, counts and update
 * status. The settings.* members carry configurable values, and most of them have a matching
 * *Editable flag that says whether the value may be changed. NullValueHandling.Ignore drops null
 * reference and nullable members when JSON is written and skips JSON nulls when it is read. Bool
 * and double members are value types, so they are always written.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaState
{
    [JsonProperty("app.about", NullValueHandling = NullValueHandling.Ignore)]
    ICreateAbout AppAbout { get; set; }

    [JsonProperty("app.automaticUpdates", NullValueHandling = NullValueHandling.Ignore)]
    bool AppAutomaticUpdates { get; set; }

    /// <summary>
    /// JSON numbers are taken as double here. A caller that needs an integer must convert the
    /// value, for example 12.0 to 12.
    /// </summary>
    [JsonProperty("app.clauseCount", NullValueHandling = NullValueHandling.Ignore)]
    double AppClauseCount { get; set; }

    /// <summary>
    /// A null list is omitted rather than written as an empty array. Readers must therefore handle
    /// both a missing key and an empty list. The same applies to every List member below.
    /// </summary>
    [JsonProperty("app.connections", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateConnectionStatus> AppConnections { get; set; }

    [JsonProperty("app.connectionsChanged", NullValueHandling = NullValueHandling.Ignore)]
    bool AppConnectionsChanged { get; set; }

    [JsonProperty("app.directorySources", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateDirectoryChoice> AppDirectorySources { get; set; }

    [JsonProperty("app.effectiveSettings", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateEffectiveSetting> AppEffectiveSettings { get; set; }

    [JsonProperty("app.filingTargets", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateFilingTarget> AppFilingTargets { get; set; }

    /// <summary>
    /// This member is typed as object, so any JSON value can sit here and readers must check its
    /// runtime type before use. The same holds for app.lastSync, app.ownerToolsRefused and
    /// app.update.
    /// </summary>
    [JsonProperty("app.firm", NullValueHandling = NullValueHandling.Ignore)]
    System.Object? AppFirm { get; set; }

    [JsonProperty("app.firmLibrary", NullValueHandling = NullValueHandling.Ignore)]
    ICreateFirmLibrary AppFirmLibrary { get; set; }

    [JsonProperty("app.found", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateFoundPlace> AppFound { get; set; }

    [JsonProperty("app.getStartedDone", NullValueHandling = NullValueHandling.Ignore)]
    bool AppGetStartedDone { get; set; }

    [JsonProperty("app.integrations", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateIntegration> AppIntegrations { get; set; }

    [JsonProperty("app.lastSync", NullValueHandling = NullValueHandling.Ignore)]
    System.Object? AppLastSync { get; set; }

    [JsonProperty("app.libraries", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateLibrary> AppLibraries { get; set; }

    [JsonProperty("app.licence", NullValueHandling = NullValueHandling.Ignore)]
    ICreateLicenceState AppLicence { get; set; }

    [JsonProperty("app.oneSeat", NullValueHandling = NullValueHandling.Ignore)]
    bool AppOneSeat { get; set; }

    [JsonProperty("app.ownerTools", NullValueHandling = NullValueHandling.Ignore)]
    bool AppOwnerTools { get; set; }

    [JsonProperty("app.ownerToolsRefused", NullValueHandling = NullValueHandling.Ignore)]
    System.Object? AppOwnerToolsRefused { get; set; }

    [JsonProperty("app.paneSeen", NullValueHandling = NullValueHandling.Ignore)]
    bool AppPaneSeen { get; set; }

    [JsonProperty("app.restartWords", NullValueHandling = NullValueHandling.Ignore)]
    string AppRestartWords { get; set; }

    /// <summary>
    /// Unlike app.templateCount, this count is nullable. When it is null it disappears from the
    /// JSON instead of always being written as a number.
    /// </summary>
    [JsonProperty("app.sourceTemplates", NullValueHandling = NullValueHandling.Ignore)]
    double? AppSourceTemplates { get; set; }

    [JsonProperty("app.syncs", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateConnectorSync> AppSyncs { get; set; }

    [JsonProperty("app.telemetrySent", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateSentTelemetry> AppTelemetrySent { get; set; }

    [JsonProperty("app.templateCount", NullValueHandling = NullValueHandling.Ignore)]
    double AppTemplateCount { get; set; }

    [JsonProperty("app.update", NullValueHandling = NullValueHandling.Ignore)]
    System.Object? AppUpdate { get; set; }

    /// <summary>
    /// Each settings value is followed by its Editable flag. The value and the flag are independent
    /// members of this contract, so setting one does not set the other.
    /// </summary>
    [JsonProperty("settings.directoryAdmissionAttribute", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsDirectoryAdmissionAttribute { get; set; }

    [JsonProperty("settings.directoryAdmissionAttributeEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsDirectoryAdmissionAttributeEditable { get; set; }

    [JsonProperty("settings.directorySearchBase", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsDirectorySearchBase { get; set; }

    [JsonProperty("settings.directorySearchBaseEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsDirectorySearchBaseEditable { get; set; }

    [JsonProperty("settings.directoryServer", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsDirectoryServer { get; set; }

    [JsonProperty("settings.directoryServerEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsDirectoryServerEditable { get; set; }

    [JsonProperty("settings.directorySource", NullValueHandling = NullValueHandling.Ignore)]
    ECreateDirectorySource SettingsDirectorySource { get; set; }

    [JsonProperty("settings.directorySourceEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsDirectorySourceEditable { get; set; }

    [JsonProperty("settings.documentAnswers", NullValueHandling = NullValueHandling.Ignore)]
    ECreateDocumentAnswers SettingsDocumentAnswers { get; set; }

    [JsonProperty("settings.documentAnswersEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsDocumentAnswersEditable { get; set; }

    /// <summary>
    /// errorReports and usageStatistics are plain bools, so a false value is written explicitly
    /// rather than left out.
    /// </summary>
    [JsonProperty("settings.errorReports", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsErrorReports { get; set; }

    [JsonProperty("settings.errorReportsEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsErrorReportsEditable { get; set; }

    [JsonProperty("settings.filing", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsFiling { get; set; }

    [JsonProperty("settings.filingEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsFilingEditable { get; set; }

    /// <summary>
    /// Unlike its neighbours, this member has no Editable partner, so this state carries no flag
    /// saying whether the filing folder may be changed.
    /// </summary>
    [JsonProperty("settings.filingFolder", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsFilingFolder { get; set; }

    [JsonProperty("settings.matterListName", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsMatterListName { get; set; }

    [JsonProperty("settings.matterListNameEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsMatterListNameEditable { get; set; }

    [JsonProperty("settings.matterListSite", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsMatterListSite { get; set; }

    [JsonProperty("settings.matterListSiteEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsMatterListSiteEditable { get; set; }

    [JsonProperty("settings.startWithWindows", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsStartWithWindows { get; set; }

    [JsonProperty("settings.startWithWindowsEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsStartWithWindowsEditable { get; set; }

    [JsonProperty("settings.templateLibrary", NullValueHandling = NullValueHandling.Ignore)]
    string SettingsTemplateLibrary { get; set; }

    [JsonProperty("settings.templateLibraryEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsTemplateLibraryEditable { get; set; }

    [JsonProperty("settings.usageStatistics", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsUsageStatistics { get; set; }

    [JsonProperty("settings.usageStatisticsEditable", NullValueHandling = NullValueHandling.Ignore)]
    bool SettingsUsageStatisticsEditable { get; set; }
}
