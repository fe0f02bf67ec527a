/*
 * Gives the JSON shape of a full gate result. It holds counts of checks, failures, edges, fixtures
 * and replays, the elapsed time in milliseconds and a pass flag. It also holds the template id and
 * version, and the per-row detail as a list of IGateRow entries.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IGateResult
{
    /// <summary>
    /// Each numeric member is a non-nullable double, so zero is still written; the null-ignore
    /// setting only drops nulls.
    /// </summary>
    [JsonProperty("checks", NullValueHandling = NullValueHandling.Ignore)]
    double Checks { get; set; }

    [JsonProperty("edges", NullValueHandling = NullValueHandling.Ignore)]
    double Edges { get; set; }

    [JsonProperty("edgesLeftOut", NullValueHandling = NullValueHandling.Ignore)]
    double EdgesLeftOut { get; set; }

    [JsonProperty("elapsedMs", NullValueHandling = NullValueHandling.Ignore)]
    double ElapsedMs { get; set; }

    [JsonProperty("failed", NullValueHandling = NullValueHandling.Ignore)]
    double Failed { get; set; }

    [JsonProperty("fixtures", NullValueHandling = NullValueHandling.Ignore)]
    double Fixtures { get; set; }

    [JsonProperty("passed", NullValueHandling = NullValueHandling.Ignore)]
    bool Passed { get; set; }

    [JsonProperty("replay", NullValueHandling = NullValueHandling.Ignore)]
    string Replay { get; set; }

    [JsonProperty("replayed", NullValueHandling = NullValueHandling.Ignore)]
    double Replayed { get; set; }

    [JsonProperty("rows", NullValueHandling = NullValueHandling.Ignore)]
    List<IGateRow> Rows { get; set; }

    [JsonProperty("templateId", NullValueHandling = NullValueHandling.Ignore)]
    string TemplateId { get; set; }

    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    double Version { get; set; }
}
