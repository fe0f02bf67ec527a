using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Telemetry;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// What the document routes share with the template, clause and telemetry controllers: the answer
/// for a document written for a library this computer does not hold, and how a template is named in
/// telemetry.
/// </summary>
public static class DocumentsController
{
    /// <summary>
    /// The 409 body for a <paramref name="libraryId"/> no library here answers to, naming the library
    /// where this computer or the firm's list knows its name.
    /// </summary>
    public static CreateError LibraryNotHere(TemplateCatalogue catalogue, string? libraryId, ICreateSettings settings)
    {
        string? name = catalogue.NameOfLibrary(libraryId, settings.Firm?.Libraries ?? []);
        return new CreateError
        {
            Code = "libraryNotHere",
            Message = name is null
                ? "This document was made from a template library that isn't on this computer."
                : $"This document was made from the template library \"{name}\", which isn't on this computer.",
        };
    }

    /// <summary>
    /// The pseudonym a template is reported under: its id within its library, so the same id in two
    /// libraries counts as two templates. Null for no id.
    /// </summary>
    public static Pseudonym? TemplatePseudonym(string? libraryId, string? id) =>
        string.IsNullOrEmpty(id) ? null : Pseudonym.Of(libraryId is null ? id : $"{libraryId}/{id}");
}
