namespace Lornetec.HttpListener.Create.Extensibility;
/// <summary>
/// A custom property a connector's endpoint carries.
/// </summary>
public sealed record SourceField(string Name, string Label, string Type);
