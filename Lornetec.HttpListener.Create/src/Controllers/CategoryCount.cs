#nullable enable

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// How many times a category is used in clause.
/// </summary>
public sealed record CategoryCount(string? Category, int Count);
