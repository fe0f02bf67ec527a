#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A folder or label above assigned matters, how many it covers, and an example.
/// </summary>
public interface IMatterPreviewShared
{
    /// <summary>
    /// A double is never null, so Rows is always sent, even at 0.
    /// </summary>
    [JsonProperty("number", NullValueHandling = NullValueHandling.Ignore)]
    string Number { get; set; }

    [JsonProperty("rows", NullValueHandling = NullValueHandling.Ignore)]
    double Rows { get; set; }
}
