using Lornetec.HttpListener.Create.Sources;
namespace Lornetec.HttpListener.Create.Extensibility;
/// <summary>
/// A single changed row, under the key it was changed by.
/// </summary>
public sealed record SourceChange(string? Key, SourceRow Row);
