// Stand-in for the maker's Word layout engine (Lornetec.Docx.Layout): which fields a layout updates.
namespace Lornetec.Docx.Layout;

public enum FieldUpdateMode
{
    StaleFields,
}
