namespace Lornetec.HttpListener.Create.Services;

/// <summary>One source paragraph that a legacy document stamp sits in.</summary>
public sealed record OldStampPart(int Section, string Kind, string Place, string Ooxml);
