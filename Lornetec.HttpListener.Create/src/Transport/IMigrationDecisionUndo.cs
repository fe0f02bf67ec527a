#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A person's answer to the question a document asks.
/// </summary>
public interface IMigrationDecisionUndo
{
    /// <summary>
    /// Pairs with a single TemplateId string, where a change carries a list of template ids.
    /// </summary>
    [JsonProperty("field", NullValueHandling = NullValueHandling.Ignore)]
    string Field { get; set; }

    /// <summary>
    /// The templates the change reached, were it transferred.
    /// </summary>
    [JsonProperty("templateId", NullValueHandling = NullValueHandling.Ignore)]
    string TemplateId { get; set; }
}
