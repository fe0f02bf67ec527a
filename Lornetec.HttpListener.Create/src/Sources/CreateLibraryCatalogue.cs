namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// The matter fields the library's court templates read beyond the fixed ones, as the custom targets a
/// firm's matter source map fills (<see cref="MatterFieldMap.CustomPrefix"/>).
/// </summary>
public static class CreateLibraryCatalogue
{
    /// <summary>The party the firm acts for.</summary>
    public static readonly CatalogueField Party = new(MatterFieldMap.CustomPrefix + "party");

    /// <summary>How documents in the matter are served.</summary>
    public static readonly CatalogueField Manner = new(MatterFieldMap.CustomPrefix + "mannerOfService");

    /// <summary>The court or tribunal the matter is before.</summary>
    public static readonly CatalogueField Podium = new(MatterFieldMap.CustomPrefix + "podium");
}

/// <summary>One catalogued matter field: the target expression a matter source map fills it by.</summary>
public sealed record CatalogueField(string Expression);
