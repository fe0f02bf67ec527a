namespace Lornetec.Licensing.Validation;

/// <summary>Checks the licence server's signature on a licence.</summary>
public interface IEncryptionWrapper
{
    /// <summary>Whether <paramref name="signature"/> (base64) is the server's signature over <paramref name="text"/>.</summary>
    bool Verify(string text, string signature);
}
