namespace Lornetec.Dms.Imanage.Auth;

/// <summary>Where the token store keeps its files.</summary>
public interface IImanageTokenStorePathProvider
{
    string TokensDirectory { get; }
}
