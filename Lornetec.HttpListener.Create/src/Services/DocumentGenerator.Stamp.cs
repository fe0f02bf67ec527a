namespace Lornetec.HttpListener.Create.Services;

public static partial class DocumentGenerator
{
    /// <summary>
    /// The names the generator stamps on a document it creates, as custom document
    /// properties.
    /// </summary>
    public static class Stamp
    {
        /// <summary>
        /// The generator writes these names as string literals, not through these constants, so a
        /// renamed constant must be changed there as well. Every name shares the prefix that is
        /// cleared from a template before stamping.
        /// </summary>
        public const string DocId = "WellaNorDocId";
        public const string TemplateId = "WellaNorTemplateId";
        public const string TemplateVersion = "WellaNorTemplateVersion";
        public const string CreatedAt = "WellaNorCreatedAt";

        /// <summary>The channel the document was filed through.</summary>
        public const string FiledTo = "WellaNorFiledTo";

        /// <summary>The library that served the document, when there was one.</summary>
        public const string LibraryId = "WellaNorLibraryId";

        /// <summary>
        /// The locator of the place a filed copy of the document was stored.
        /// </summary>
        public const string FiledLocator = "WellaNorFiledLocator";

        /// <summary>
        /// The connection a filed copy of the document was stored through, when given.
        /// </summary>
        public const string FiledConnection = "WellaNorFiledConnection";

        /// <summary>
        /// Which header and footer places of the document hold a content control — a
        /// comma-joined, ordinally sorted set of <c>header</c> or <c>footer</c> entries
        /// with their variant, or <see cref="DocumentGenerator.NoHeaderSlots"/> when none does.
        /// </summary>
        public const string HeaderSlots = "WellaNorHeaderSlots";
    }
}
