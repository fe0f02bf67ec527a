/*
 * Supplies shared helpers for the iManage connection. A static constructor sets up the logger, the
 * dialog wording and a telemetry sink that does nothing until the Telemetry setter replaces it.
 * Workspace data is turned into ImanageWorkspace values, and document ids into web and desktop
 * links. The library is taken from a document id, and a profile dictionary becomes upload JSON.
 * Refused turns an ImanageFailure into a logged exception, using RefusedWords for the message the
 * user sees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lornetec.Dms.Imanage;
using Lornetec.Dms.Imanage.Auth;
using Lornetec.Dms.Imanage.Rest;
using Lornetec.Dms.Imanage.Tools;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Telemetry;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WellaNor.App;

internal sealed partial class ImanageConnection : ISystemConnection, IImanageWork
{
    static ImanageConnection()
    {
        _log = LogManager.GetLogger(typeof(ImanageConnection));
        _dialogTools = new CefImanageDialogTools(new ImanageDialogStrings("Save to iManage Work", "Choose the document", "Save a new version", "Choose where to file"));
        _telemetry = NoTelemetry.Instance;
    }

    /// <summary>
    /// Custom2Description falls back to Description when null, and a null Custom becomes its type's
    /// default value.
    /// </summary>
    private static ImanageWorkspace ToWorkspace(WorkspaceInfo w)
    {
        return new ImanageWorkspace(w.Id, w.Name, w.Custom1, w.Custom2, w.Custom1Description, (w.Custom2Description ?? w.Description), w.Custom ?? default, w.EditDate);
    }

    public string WebLink(string documentId)
    {
        return Server + "/work/link/d/" + documentId;
    }

    public string DesktopLink(string documentId)
    {
        // Callers must handle a null link when the desktop client isn't installed.
        if (!ImanageWorkDesktop.IsInstalled)
        {
            return null;
        }

        return ImanageWorkDesktop.Link(Server, documentId);
    }

    private string LibraryOf(string id)
    {
        // An id like "ACME!42" gives "ACME". A result of -1 (no '!') or 0 (leading '!') falls back
        // to this connection's Library.
        int bang = id.IndexOf('!', StringComparison.Ordinal);
        if (bang <= 0)
        {
            return Library;
        }

        return id.Substring(0, bang);
    }

    internal static string ProfileJson(string localPath, IReadOnlyDictionary<string, string> @profile)
    {
        // The profile must contain "name", or the indexer throws. "extension" defaults to "docx".
        string json = ImanageUploadProfileBuilder.BuildMinimalProfileJson(localPath, profile["name"], profile.GetValueOrDefault("extension", "docx"), null);
        // "name", "extension" and "type" are left out here. Every other field is copied into
        // doc_profile and overwrites any key of the same name there.
        List<KeyValuePair<string, string>> list = (from @field in @profile
            where !(@field.Key is "name" or "extension" or "type")
            select @field).ToList();
        // With no extra fields, the minimal JSON is returned as built, without being parsed again.
        if (list.Count == 0)
        {
            return json;
        }

        JObject jObject = JObject.Parse(json);
        foreach (var item in list)
        {
            string value;
            var (key, value2) = item;
            value = key;
            jObject["doc_profile"][value] = value2;
        }

        return jObject.ToString(Formatting.None);
    }

    internal static ICreateTelemetry Telemetry
    {
        get
        {
            return _telemetry;
        }

        set
        {
            _telemetry = value;
        }
    }

    private ImanageRefusedException Refused(string doing, ImanageFailure failure, string library = default(string))
    {
        // A missing operation is logged as "call" and a missing status as "none". This warning is
        // written even for connection failures.
        _log.Warn(Label + ": could not " + doing + ": " + (failure.Operation ?? "call") + " HTTP " + (failure.HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? "none") + ", iManage code " + (failure.ErrorCode ?? "none") + (failure.IsConnectionFailure ? ", not reached" : string.Empty) + " - " + failure.ErrorMessage);
        ImanageRefusedException ex = new ImanageRefusedException(RefusedWords(Label, doing, failure, library), failure.HttpStatus, failure.ErrorCode, failure.IsConnectionFailure, failure.Operation);
        // Telemetry gets only failures where the server was reached. Failures where iManage
        // couldn't be reached are logged but not reported.
        if (!failure.IsConnectionFailure)
        {
            Telemetry.Error(ex, "desktop", "imanage." + (failure.Operation ?? "call"), true);
        }

        return ex;
    }

    internal static string RefusedWords(string label, string doing, ImanageFailure failure, string library)
    {
        // With no HTTP status, the message treats the failure as a connection problem, even if
        // IsConnectionFailure is false.
        if (failure.IsConnectionFailure || !failure.HttpStatus.HasValue)
        {
            return label + " could not be reached. Check you are connected, then try again.";
        }

        int status = failure.HttpStatus.Value;
        string words;
        // Any status of 500 or above gets the server-side wording. Lower statuses are matched by
        // exact code below.
        if (status >= 500)
        {
            words = label + " had a problem of its own when Create tried to " + doing + ". Try again shortly.";
        }
        else
        {
            string text;
            switch (status)
            {
                case 401:
                    text = label + " didn't accept your sign-in: sign in again from WellaNor's Settings, under Connections.";
                    break;
                case 403:
                    text = "Your " + label + " account isn't allowed to " + doing + ". Ask your iManage administrator for access.";
                    break;
                case 404:
                    // A known library changes the 404 message. For example, library "Litigation"
                    // gives "can't see the Litigation library … (HTTP 404, iManage code X)".
                    text = ((library == null) ? (label + " couldn't find what Create asked for when trying to " + doing + ".") : ("Your iManage account can't see the " + library + " library. Ask your iManage admin for access, or pick one you can see."));
                    break;
                default:
                    text = label + " refused to " + doing + ".";
                    break;
            }

            words = text;
        }

        // The status, and the iManage code when there is one, are added to every HTTP-based
        // message.
        return words + " (HTTP " + status.ToString(CultureInfo.InvariantCulture) + ((failure.ErrorCode == null) ? string.Empty : (", iManage code " + failure.ErrorCode)) + ")";
    }

    private ImanageResponse<ImanageTokenBundle> InteractiveLogin()
    {
        return _oauth.InteractiveLogin(Server, ClientId);
    }

    private sealed class CefTokenStorePathProvider : IImanageTokenStorePathProvider
    {
        private string tokensDirectory;

        public CefTokenStorePathProvider(string tokensDirectory)
        {
            this.tokensDirectory = tokensDirectory;
        }

        public string TokensDirectory
        {
            get
            {
                return tokensDirectory;
            }
        }
    }
}
