namespace Lornetec.Licensing.Validation;

/// <summary>
/// The signature check. A licence is genuine only when it carries the maker's signature, checked
/// against the maker's public signing key; that key is not part of this source tree, so no
/// signature can be shown genuine and every licence is refused.
/// </summary>
public sealed class MakerSignatureVerifier : IEncryptionWrapper
{
    public bool Verify(string text, string signature) => false;
}
