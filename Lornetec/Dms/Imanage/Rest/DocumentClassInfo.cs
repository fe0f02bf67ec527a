namespace Lornetec.Dms.Imanage.Rest;

/// <summary>A document class of a library: whether a subclass must be chosen, and the profile fields it requires.</summary>
public sealed record DocumentClassInfo(string Id, string Description, bool SubclassRequired, IReadOnlyList<string> RequiredFields);
