/*
 * Describes a JSON reference to one versioned item, pairing a string id with a numeric version.
 */
using System;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IVersionRef
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        string Id { get; set; }

        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        double Version { get; set; }
    }
}
