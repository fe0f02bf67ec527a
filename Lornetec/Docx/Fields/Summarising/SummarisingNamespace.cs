namespace Lornetec.Docx.Fields.Summarising;

// CreateLibraryBindings.2.cs imports this namespace and calls nothing in it; this type only gives the namespace.
internal static class SummarisingNamespace
{
}
