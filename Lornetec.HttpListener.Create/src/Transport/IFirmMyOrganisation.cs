/*
 * Gives the JSON shape of the signed-in organisation: its domain, the signed-in account and the
 * tenant id. All three are strings that are left out of output when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFirmMyOrganisation
{
    [JsonProperty("domain", NullValueHandling = NullValueHandling.Ignore)]
    string Domain { get; set; }

    [JsonProperty("signedInAs", NullValueHandling = NullValueHandling.Ignore)]
    string SignedInAs { get; set; }

    [JsonProperty("tenantId", NullValueHandling = NullValueHandling.Ignore)]
    string TenantId { get; set; }
}
