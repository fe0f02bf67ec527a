/*
 * Pairs an ICreateFolderMode request with an ICreateOutcome response for one settings query; null
 * members are left out of written JSON.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSettingsSchemaQueriesAppUseFolders
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ICreateFolderMode Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ICreateOutcome? Response { get; set; }
}
