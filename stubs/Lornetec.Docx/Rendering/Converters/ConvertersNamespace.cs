// Stand-in for the maker's Word renderer's converters (Lornetec.Docx.Rendering.Converters). CreateLibraryBindings.cs
// imports this namespace and calls nothing in it, so the stand-in holds only this note's type to give the namespace.
namespace Lornetec.Docx.Rendering.Converters;

internal static class ConvertersNamespace
{
}
