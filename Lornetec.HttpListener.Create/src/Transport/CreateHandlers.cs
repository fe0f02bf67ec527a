/*
 * A query handler forwards each request to a supplied delegate, and a static helper builds such a
 * handler and registers it on a TransportHost under a given name in one call.
 * CreateSettingsTransport is a set of string constants grouped into commands, event names, queries
 * and state keys, all dotted names under the "app." or "settings." prefix. Because these strings
 * are the names the transport uses, changing a value changes the name that code on both sides must
 * agree on. Most "settings." state keys come paired with an "Editable" companion key.
 */
using System;
using System.Threading.Tasks;
using Lornetec.WebFrame.Abstractions.Queries;
using Lornetec.WebFrame.Abstractions.Transport;
using Newtonsoft.Json.Linq;

namespace Lornetec.HttpListener.Create.Transport
{
    /// <summary>
    /// The handler takes a raw JToken request and returns an untyped object, so it does no typed
    /// deserialization and leaves parsing to the delegate.
    /// </summary>
    internal sealed class KeptAliveQuery : QueryHandler<JToken, object>
    {
        private readonly Func<JToken, Task<object>> handle;

        public KeptAliveQuery(string name, Func<JToken, Task<object>> handle)
            : base(name)
        {
            this.handle = handle;
        }

        /// <summary>
        /// The QueryContext is ignored. The delegate's task is returned directly rather than
        /// awaited, so an exception the delegate throws synchronously escapes from HandleAsync
        /// itself instead of faulting the returned task.
        /// </summary>
        public override Task<object> HandleAsync(JToken request, QueryContext context)
        {
            return handle(request);
        }

        /// <summary>
        /// The created handler is not returned, so the caller keeps no reference to it after
        /// registration. Each call creates and registers a separate instance under the given name.
        /// </summary>
        public static void Register(TransportHost transport, string name, Func<JToken, Task<object>> handle)
        {
            new KeptAliveQuery(name, handle).Register(transport);
        }
    }

    public class CreateSettingsTransport
    {
        /// <summary>
        /// Several setter names mirror state keys: for example "settings.setFiling" pairs with the
        /// "settings.filing" key, and likewise for directory source, error reports, usage
        /// statistics, document answers and start with Windows.
        /// </summary>
        public static class Commands
        {
            public const string AppReady = "app.ready";

            public const string AppFinishGetStarted = "app.finishGetStarted";

            public const string AppLookForFirmLibrary = "app.lookForFirmLibrary";

            public const string SettingsSetFiling = "settings.setFiling";

            public const string SettingsSetDirectorySource = "settings.setDirectorySource";

            public const string SettingsSetErrorReports = "settings.setErrorReports";

            public const string SettingsSetUsageStatistics = "settings.setUsageStatistics";

            public const string SettingsSetDocumentAnswers = "settings.setDocumentAnswers";

            public const string SettingsSetStartWithWindows = "settings.setStartWithWindows";

            public const string AppOpenFolder = "app.openFolder";

            public const string AppRestartToUpdate = "app.restartToUpdate";

            public const string AppRestart = "app.restart";

            public const string AppQuit = "app.quit";

            public const string AppOpenWord = "app.openWord";
        }

        /// <summary>
        /// Only one event name is defined: "app.show".
        /// </summary>
        public static class EventNames
        {
            public const string AppShow = "app.show";
        }

        /// <summary>
        /// These names are registered separately from Commands. The sign-in and sign-out operations
        /// come in two forms, a general one ("app.signIn", "app.signOut") and a targeted one
        /// ("app.signInTo", "app.signOutOf").
        /// </summary>
        public static class Queries
        {
            public const string SettingsChangeText = "settings.changeText";

            public const string AppSignIn = "app.signIn";

            public const string AppSignOut = "app.signOut";

            public const string AppSignInTo = "app.signInTo";

            public const string AppSignOutOf = "app.signOutOf";

            public const string AppSync = "app.sync";

            public const string AppExportLogs = "app.exportLogs";

            public const string AppCheckForUpdate = "app.checkForUpdate";

            public const string AppTestFiling = "app.testFiling";

            public const string LicenceActivate = "licence.activate";

            public const string LicenceDeactivate = "licence.deactivate";

            public const string AppFind = "app.find";

            public const string AppUseFound = "app.useFound";

            public const string AppUseFirmLibrary = "app.useFirmLibrary";

            public const string AppSwitchBackLibrary = "app.switchBackLibrary";

            public const string LicenceRefresh = "licence.refresh";

            public const string AppUseFolders = "app.useFolders";

            public const string AppChooseFolder = "app.chooseFolder";
        }

        /// <summary>
        /// Every "settings." key here except SettingsFilingFolder has a partner whose name adds the
        /// "Editable" suffix, giving twelve pairs. Adding a new setting key without its Editable
        /// partner breaks that pattern.
        /// </summary>
        public static class StateKeys
        {
            public const string SettingsTemplateLibrary = "settings.templateLibrary";

            public const string SettingsTemplateLibraryEditable = "settings.templateLibraryEditable";

            public const string SettingsMatterListSite = "settings.matterListSite";

            public const string SettingsMatterListSiteEditable = "settings.matterListSiteEditable";

            public const string SettingsMatterListName = "settings.matterListName";

            public const string SettingsMatterListNameEditable = "settings.matterListNameEditable";

            public const string SettingsFiling = "settings.filing";

            public const string SettingsFilingEditable = "settings.filingEditable";

            public const string SettingsFilingFolder = "settings.filingFolder";

            public const string SettingsDirectorySource = "settings.directorySource";

            public const string SettingsDirectorySourceEditable = "settings.directorySourceEditable";

            public const string SettingsDirectoryServer = "settings.directoryServer";

            public const string SettingsDirectoryServerEditable = "settings.directoryServerEditable";

            public const string SettingsDirectorySearchBase = "settings.directorySearchBase";

            public const string SettingsDirectorySearchBaseEditable = "settings.directorySearchBaseEditable";

            public const string SettingsDirectoryAdmissionAttribute = "settings.directoryAdmissionAttribute";

            public const string SettingsDirectoryAdmissionAttributeEditable = "settings.directoryAdmissionAttributeEditable";

            public const string SettingsErrorReports = "settings.errorReports";

            public const string SettingsErrorReportsEditable = "settings.errorReportsEditable";

            public const string SettingsUsageStatistics = "settings.usageStatistics";

            public const string SettingsUsageStatisticsEditable = "settings.usageStatisticsEditable";

            public const string SettingsDocumentAnswers = "settings.documentAnswers";

            public const string SettingsDocumentAnswersEditable = "settings.documentAnswersEditable";

            public const string SettingsStartWithWindows = "settings.startWithWindows";

            public const string SettingsStartWithWindowsEditable = "settings.startWithWindowsEditable";

            /// <summary>
            /// "app.ownerTools" and "app.ownerToolsRefused" are distinct keys with separate names.
            /// </summary>
            public const string AppOwnerTools = "app.ownerTools";

            public const string AppOwnerToolsRefused = "app.ownerToolsRefused";

            public const string AppConnectionsChanged = "app.connectionsChanged";

            public const string AppRestartWords = "app.restartWords";

            public const string AppOneSeat = "app.oneSeat";

            /// <summary>
            /// The three source-template keys are grouped together: the source templates, the
            /// template count and the clause count.
            /// </summary>
            public const string AppSourceTemplates = "app.sourceTemplates";
            public const string AppTemplateCount = "app.templateCount";
            public const string AppClauseCount = "app.clauseCount";

            public const string AppAutomaticUpdates = "app.automaticUpdates";
            public const string AppUpdate = "app.update";

            public const string AppLicence = "app.licence";

            public const string AppAbout = "app.about";

            /// <summary>
            /// The sync-related keys are "app.lastSync", "app.syncs" and "app.libraries".
            /// </summary>
            public const string AppLastSync = "app.lastSync";
            public const string AppSyncs = "app.syncs";
            public const string AppLibraries = "app.libraries";

            public const string AppEffectiveSettings = "app.effectiveSettings";

            /// <summary>
            /// The firm, connections and filing-target keys are grouped together as "app.firm",
            /// "app.connections" and "app.filingTargets".
            /// </summary>
            public const string AppFirm = "app.firm";
            public const string AppConnections = "app.connections";
            public const string AppFilingTargets = "app.filingTargets";

            public const string AppDirectorySources = "app.directorySources";

            public const string AppIntegrations = "app.integrations";
            public const string AppTelemetrySent = "app.telemetrySent";

            /// <summary>
            /// "app.found" and "app.firmLibrary" share a group, next to the find-related queries
            /// "app.find" and "app.useFound".
            /// </summary>
            public const string AppFound = "app.found";
            public const string AppFirmLibrary = "app.firmLibrary";

            public const string AppPaneSeen = "app.paneSeen";

            public const string AppGetStartedDone = "app.getStartedDone";
        }
    }
}
