namespace Lornetec.Utilities.NetStandard.Files;

/// <summary>A file's name, without its folder.</summary>
public readonly record struct FileName(string Value)
{
    /// <summary>The name part of a path (or of a bare name).</summary>
    public static FileName Parse(string path)
    {
        var name = Path.GetFileName(path);
        if (string.IsNullOrWhiteSpace(name)) throw new FormatException($"'{path}' names no file.");
        return new FileName(name);
    }

    public override string ToString() => Value;
}
