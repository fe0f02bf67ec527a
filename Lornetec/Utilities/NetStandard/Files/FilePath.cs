namespace Lornetec.Utilities.NetStandard.Files;

/// <summary>A full path to a file.</summary>
public readonly record struct FilePath(string Value)
{
    public static explicit operator FilePath(string path) => new(Path.GetFullPath(path));

    public override string ToString() => Value;
}
