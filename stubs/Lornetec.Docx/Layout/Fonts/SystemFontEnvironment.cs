// Stand-in for the maker's Word layout engine (Lornetec.Docx.Layout.Fonts): the fonts layout and painting measure
// with. The stand-in lays text at one fixed advance, so it reads no fonts.
namespace Lornetec.Docx.Layout.Fonts;

public sealed class SystemFontEnvironment
{
    public static SystemFontEnvironment Shared { get; } = new();

    private SystemFontEnvironment()
    {
    }
}
