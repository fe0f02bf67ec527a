/*
 * Holds three matter query contracts, each a request/response pair whose wire names are set by
 * JsonProperty and whose null values are omitted. Live and Search take the same
 * IMatterSearchRequest and differ only in their reply type.
 */
using System;
using Newtonsoft.Json;


namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateLibrarySchemaQueriesMattersLive
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IMatterSearchRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ILiveMatterChoices Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesMattersRemember
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IMatterRememberRequest Request { get; set; }

    /// <summary>
    /// Boolean is a value type, so NullValueHandling.Ignore never drops it on write, and false is
    /// sent as false.
    /// </summary>
    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    Boolean Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesMattersSearch
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IMatterSearchRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IMatterChoices Response { get; set; }
}
