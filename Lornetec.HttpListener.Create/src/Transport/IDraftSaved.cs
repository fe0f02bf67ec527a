/*
 * Result of saving a draft: the saved ITemplateForm, binding problems, companion checks and an
 * optional problem message. Null members are omitted.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IDraftSaved
{
    /// <summary>
    /// These lists may be absent from the JSON when null, so readers should not assume they arrive
    /// as empty lists.
    /// </summary>
    [JsonProperty("bindingProblems", NullValueHandling = NullValueHandling.Ignore)]
    List<IBindingProblem> BindingProblems { get; set; }

    [JsonProperty("companions", NullValueHandling = NullValueHandling.Ignore)]
    List<ICompanionCheck> Companions { get; set; }

    [JsonProperty("form", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateForm Form { get; set; }

    [JsonProperty("problem", NullValueHandling = NullValueHandling.Ignore)]
    string Problem { get; set; }
}
