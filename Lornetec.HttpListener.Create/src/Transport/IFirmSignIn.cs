/*
 * Gives the JSON shape of a sign-in result: string keys for the customer, what was found, the
 * chosen and preferred library, any problem and the signed-in account, plus an untyped libraries
 * value.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmSignIn
{
    [JsonProperty("customer", NullValueHandling = NullValueHandling.Ignore)]
    string Customer { get; set; }

    [JsonProperty("found", NullValueHandling = NullValueHandling.Ignore)]
    string Found { get; set; }

    /// <summary>
    /// This is typed object, so check the runtime type of the deserialized token before use.
    /// </summary>
    [JsonProperty("libraries", NullValueHandling = NullValueHandling.Ignore)]
    object Libraries { get; set; }

    [JsonProperty("library", NullValueHandling = NullValueHandling.Ignore)]
    string Library { get; set; }

    [JsonProperty("preferredLibrary", NullValueHandling = NullValueHandling.Ignore)]
    string PreferredLibrary { get; set; }

    [JsonProperty("problem", NullValueHandling = NullValueHandling.Ignore)]
    string Problem { get; set; }

    [JsonProperty("signedInAs", NullValueHandling = NullValueHandling.Ignore)]
    string SignedInAs { get; set; }
}
