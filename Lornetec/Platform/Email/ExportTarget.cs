using Lornetec.Utilities.NetStandard.Files;

namespace Lornetec.Platform.Email;

/// <summary>A file to attach, and the name it goes under.</summary>
public sealed record ExportTarget(FilePath Path, FileName Name);
