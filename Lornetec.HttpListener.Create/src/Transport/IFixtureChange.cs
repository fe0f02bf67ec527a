/*
 * Pairs an id with a template fixture, and each is omitted from output when null.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFixtureChange
{
    [JsonProperty("fixture", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateFixture Fixture { get; set; }

    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
    string Id { get; set; }
}
