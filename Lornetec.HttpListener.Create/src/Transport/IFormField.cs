/*
 * Gives the JSON shape of one form field definition. Besides its scalar keys, it nests further
 * IFormField entries under fields, so a field can hold a tree of child fields. It also links to a
 * binding, a compute rule, options and a when condition. Its flags and bounds are nullable, so
 * unset values are omitted rather than written as false or zero.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFormField
{
    [JsonProperty("advanced", NullValueHandling = NullValueHandling.Ignore)]
    bool? Advanced { get; set; }

    [JsonProperty("binding", NullValueHandling = NullValueHandling.Ignore)]
    IFieldBinding Binding { get; set; }

    [JsonProperty("compute", NullValueHandling = NullValueHandling.Ignore)]
    IFieldCompute Compute { get; set; }

    [JsonProperty("default", NullValueHandling = NullValueHandling.Ignore)]
    string Default { get; set; }

    [JsonProperty("dependsOn", NullValueHandling = NullValueHandling.Ignore)]
    List<string> DependsOn { get; set; }

    /// <summary>
    /// This list is recursive, because each child is itself a form field. Code that visits every
    /// field has to descend into it, and it may be null at any level.
    /// </summary>
    [JsonProperty("fields", NullValueHandling = NullValueHandling.Ignore)]
    List<IFormField> Fields { get; set; }

    [JsonProperty("group", NullValueHandling = NullValueHandling.Ignore)]
    string Group { get; set; }

    [JsonProperty("hint", NullValueHandling = NullValueHandling.Ignore)]
    string Hint { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }

    [JsonProperty("item", NullValueHandling = NullValueHandling.Ignore)]
    string Item { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    string Label { get; set; }

    [JsonProperty("linkTo", NullValueHandling = NullValueHandling.Ignore)]
    string LinkTo { get; set; }

    /// <summary>
    /// Max and Min are nullable doubles, so a missing bound stays null instead of reading as 0.
    /// </summary>
    [JsonProperty("max", NullValueHandling = NullValueHandling.Ignore)]
    double? Max { get; set; }

    [JsonProperty("min", NullValueHandling = NullValueHandling.Ignore)]
    double? Min { get; set; }

    [JsonProperty("mustAnswer", NullValueHandling = NullValueHandling.Ignore)]
    bool? MustAnswer { get; set; }

    [JsonProperty("options", NullValueHandling = NullValueHandling.Ignore)]
    List<IFieldOption> Options { get; set; }

    [JsonProperty("people", NullValueHandling = NullValueHandling.Ignore)]
    string People { get; set; }

    [JsonProperty("previousIds", NullValueHandling = NullValueHandling.Ignore)]
    List<string> PreviousIds { get; set; }

    [JsonProperty("required", NullValueHandling = NullValueHandling.Ignore)]
    bool? Required { get; set; }

    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    string Type { get; set; }

    [JsonProperty("when", NullValueHandling = NullValueHandling.Ignore)]
    ICondition When { get; set; }
}
