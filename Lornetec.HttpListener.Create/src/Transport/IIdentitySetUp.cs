/*
 * Result of identity set-up: a created flag that is written even when false, and an untyped
 * identity value.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IIdentitySetUp
{
    [JsonProperty("created", NullValueHandling = NullValueHandling.Ignore)]
    bool Created { get; set; }

    [JsonProperty("identity", NullValueHandling = NullValueHandling.Ignore)]
    object Identity { get; set; }
}
