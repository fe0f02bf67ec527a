/*
 * Lists the settings queries by JSON key and gives each one a request/response interface. Each
 * pair interface declared here answers with ICreateOutcome, so callers read the same
 * done/link/message shape whatever they asked, and the queries differ only in what they send.
 * Requests typed object take no fixed argument, string ones such as app.signInTo carry one text
 * value, and app.exportLogs sends a bool, which as a value type is always written. As elsewhere,
 * JsonProperty fixes each dotted key and omits null values.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueries
{
    /// <summary>
    /// Each property's type is the request/response pair for that query, so adding a query means
    /// adding both a property here and its pair interface.
    /// </summary>
    [JsonProperty("app.checkForUpdate", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppCheckForUpdate AppCheckForUpdate { get; set; }

    [JsonProperty("app.chooseFolder", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppChooseFolder AppChooseFolder { get; set; }

    [JsonProperty("app.exportLogs", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppExportLogs AppExportLogs { get; set; }

    [JsonProperty("app.find", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppFind AppFind { get; set; }

    [JsonProperty("app.signIn", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppSignIn AppSignIn { get; set; }

    [JsonProperty("app.signInTo", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppSignInTo AppSignInTo { get; set; }

    [JsonProperty("app.signOut", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppSignOut AppSignOut { get; set; }

    [JsonProperty("app.signOutOf", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppSignOutOf AppSignOutOf { get; set; }

    [JsonProperty("app.switchBackLibrary", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppSwitchBackLibrary AppSwitchBackLibrary { get; set; }

    [JsonProperty("app.sync", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppSync AppSync { get; set; }

    [JsonProperty("app.testFiling", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppTestFiling AppTestFiling { get; set; }

    [JsonProperty("app.useFirmLibrary", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppUseFirmLibrary AppUseFirmLibrary { get; set; }

    [JsonProperty("app.useFolders", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppUseFolders AppUseFolders { get; set; }

    [JsonProperty("app.useFound", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesAppUseFound AppUseFound { get; set; }

    [JsonProperty("licence.activate", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesLicenceActivate LicenceActivate { get; set; }

    [JsonProperty("licence.deactivate", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesLicenceDeactivate LicenceDeactivate { get; set; }

    [JsonProperty("licence.refresh", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesLicenceRefresh LicenceRefresh { get; set; }

    /// <summary>
    /// settings.changeText is the only key in this map with the "settings." prefix; the rest use
    /// "app." or "licence.".
    /// </summary>
    [JsonProperty("settings.changeText", NullValueHandling = NullValueHandling.Ignore)]
    ICreateSettingsSchemaQueriesSettingsChangeText SettingsChangeText { get; set; }
}

public interface ICreateSettingsSchemaQueriesAppCheckForUpdate
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    object Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}

/// <summary>
/// The request is an ICreateFolderChoice, so choosing a folder sends structured input, unlike the
/// argument-free update check above.
/// </summary>
public interface ICreateSettingsSchemaQueriesAppChooseFolder
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ICreateFolderChoice Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}

/// <summary>
/// The request is a bool, which is never null and so always appears under "request" when written.
/// </summary>
public interface ICreateSettingsSchemaQueriesAppExportLogs
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    bool Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}

/// <summary>
/// The request is typed ECreateFindKind, so a find states its kind through that type rather than as
/// free text.
/// </summary>
public interface ICreateSettingsSchemaQueriesAppFind
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ECreateFindKind Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}

public interface ICreateSettingsSchemaQueriesAppSignIn
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    object Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}

/// <summary>
/// SignInTo and SignOutOf each take a single string request, while SignIn and SignOut take an
/// object that can be left null and omitted.
/// </summary>
public interface ICreateSettingsSchemaQueriesAppSignInTo
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    string Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}

public interface ICreateSettingsSchemaQueriesAppSignOut
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    object Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}

public interface ICreateSettingsSchemaQueriesAppSignOutOf
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    string Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}

/// <summary>
/// Like SignIn and SignOut, this takes no fixed request and answers with the shared ICreateOutcome.
/// </summary>
public interface ICreateSettingsSchemaQueriesAppSwitchBackLibrary
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    object Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome Response { get; set; }
}
