namespace Lornetec.Dms.Imanage.Tools;

/// <summary>A document a profile search found.</summary>
public sealed record ComplyReDocument(DateTime LastUpdate);
