namespace Lornetec.HttpListener.Create.Services;

/// <summary>A document's DMS identifier in its parts: the number, the version, the identifier as the DMS writes it, and the library it is in where the DMS names one.</summary>
public sealed record DocIdParts(string Number, int Version, string Native, string? Library = null);
