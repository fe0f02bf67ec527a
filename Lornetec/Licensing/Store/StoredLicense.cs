namespace Lornetec.Licensing.Store;

/// <summary>
/// A licence as the licence server issued it: the licence text exactly as sent, and the server's
/// signature over it. Only the text the signature covers is ever trusted.
/// </summary>
public sealed record StoredLicense(string Licence, string Signature);
