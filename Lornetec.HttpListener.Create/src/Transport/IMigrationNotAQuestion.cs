#nullable disable
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// A question a person marked as not a real question.
/// </summary>
public interface IMigrationNotAQuestion
{
    [JsonProperty("field", NullValueHandling = NullValueHandling.Ignore)]
    string Field { get; set; }

    /// <summary>
    /// A list, as in a decision change; a null list is left out.
    /// </summary>
    [JsonProperty("templateIds", NullValueHandling = NullValueHandling.Ignore)]
    List<string> TemplateIds { get; set; }
}
