namespace Lornetec.Dms.Imanage.Auth;

/// <summary>The token store's folder, as given.</summary>
public sealed class ImanageTokenStorePathProvider(string tokensDirectory) : IImanageTokenStorePathProvider
{
    public string TokensDirectory { get; } = tokensDirectory;
}
