/*
 * Describes a sent telemetry record with a name, a time string At and its properties. Properties
 * is a list of name/value pairs rather than a dictionary, so their order is kept and the same name
 * can appear more than once.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateSentProperty
{
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    string Name { get; set; }

    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    string Value { get; set; }
}

public interface ICreateSentTelemetry
{
    [JsonProperty("at", NullValueHandling = NullValueHandling.Ignore)]
    string At { get; set; }

    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    string Name { get; set; }

    [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
    List<ICreateSentProperty> Properties { get; set; }
}
