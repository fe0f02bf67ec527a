namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// What a recorded answer means now that its vocabulary has changed: the field, the version
/// before which the old values apply, and the map from old values to new.
/// </summary>
public sealed class TemplateMigration
{
    public required string Field { get; init; }
    /// <summary>
    /// The map applies only to answers recorded under versions below this one.
    /// </summary>
    public required int Before { get; init; }
    /// <summary>
    /// Empty rather than null when the seed gives no map.
    /// </summary>
    public IReadOnlyDictionary<string, string> Map { get; init; } = new Dictionary<string, string>();
}
