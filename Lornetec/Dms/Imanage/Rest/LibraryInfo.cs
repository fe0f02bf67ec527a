namespace Lornetec.Dms.Imanage.Rest;

/// <summary>A library (database) the account can reach.</summary>
public sealed record LibraryInfo(string Id, string Name, string Database);
