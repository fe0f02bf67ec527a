#nullable disable
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// How wide a document reads: its questions, and the people, conditions,
/// repeats and clauses they carry.
/// </summary>
public interface IMigrationPathwayCounts
{
    /// <summary>
    /// All five counts are plain doubles, so each is always sent, even 0, and a zero can't be told
    /// from a count never set.
    /// </summary>
    [JsonProperty("clauses", NullValueHandling = NullValueHandling.Ignore)]
    double Clauses { get; set; }

    [JsonProperty("conditions", NullValueHandling = NullValueHandling.Ignore)]
    double Conditions { get; set; }

    [JsonProperty("forPerson", NullValueHandling = NullValueHandling.Ignore)]
    double ForPerson { get; set; }

    [JsonProperty("questions", NullValueHandling = NullValueHandling.Ignore)]
    double Questions { get; set; }

    [JsonProperty("repeats", NullValueHandling = NullValueHandling.Ignore)]
    double Repeats { get; set; }
}
