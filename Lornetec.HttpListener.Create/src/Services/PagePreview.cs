using System;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Services
{
    /// <summary>
    /// A rendered preview of one page of the design.
    /// </summary>
    /// <param name="Layout">The laid-out fragments of the page.</param>
    /// <param name="TemplateId">The template the page uses.</param>
    /// <param name="TemplateName">The name of the template the page uses.</param>
    /// <param name="Templates">Every template the library holds.</param>
    public sealed record PagePreview(
        DraftLayoutResult Layout,
        string TemplateId,
        string TemplateName,
        IReadOnlyList<PreviewTemplate> Templates)
    {
        /// <summary>
        /// Gets the remarks on the page, empty unless set.
        /// </summary>
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// A template the library offers - the choice of which to assign a page.
    /// </summary>
    /// <param name="Id">The template's id.</param>
    /// <param name="Name">The template's name.</param>
    public sealed record PreviewTemplate(string Id, string Name);
}
