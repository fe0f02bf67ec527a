using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>What an upload offers from earlier documents: the candidates worth listing, and the answers each would offer
/// (<see cref="AnswersFor"/>).</summary>
public static class EarlierDocuments
{
    /// <summary>
    /// The cap applies after filtering. With 12 documents of which 3 have no filed file, 9 are
    /// listed.
    /// </summary>
    public const int Listed = 10;

    /// <summary>The candidates worth listing: documents with a filed file that are no companion of another, at most
    /// <see cref="Listed"/> of them, in the order given.</summary>
    public static IEnumerable<DocumentRecord> Listable(IEnumerable<DocumentRecord> documents) => documents.Where(document => !string.IsNullOrEmpty(document.FiledLocator) && document.CompanionOf == null).Take(Listed);

    /// <summary>The answers an earlier document offers each of the new draft's fields. Nothing is supplied for a computed,
    /// bound or blank field, nor for an answer that came from a system source. Fields of the target that link to the earlier
    /// document's template are offered its URL. Where the same field is offered twice, the first offer wins.</summary>
    /// <param name="earlierSuccessor">A further template id whose links are also offered <paramref name="earlierUrl"/>.</param>
    public static IReadOnlyDictionary<string, string> AnswersFor(DocumentPartContent earlier,
        Template earlierTemplate, Template target, string earlierUrl, string earlierSuccessor = null)
    {
        // With no earlier template, nothing comes from answers, and only linking fields are
        // offered.
        var fromEarlier = (earlierTemplate?.Fields ?? [])
            .Where(field => field.Binding == null && field.Type != "computed"
                && earlier.Answers.TryGetValue(field.Id, out var answer)
                && !string.IsNullOrWhiteSpace(answer.Value) && !FromASystem(answer))
            .Select(field => KeyValuePair.Create(field.Id, earlier.Answers[field.Id].Value));
        // Without a URL there is nothing to offer a linking field.
        var fromLinks = string.IsNullOrWhiteSpace(earlierUrl) ? [] : target.Fields
            .Where(field => field.LinkTo is { } source && (source == earlier.TemplateId || source == earlierSuccessor))
            .Select(field => KeyValuePair.Create(field.Id, earlierUrl));
        // Answers come before links and GroupBy keeps that order, so where a field has a typed
        // answer and also links, the typed answer is offered rather than the URL.
        return fromEarlier.Concat(fromLinks).GroupBy(pair => pair.Key).ToDictionary(group => group.Key, group => group.First().Value);
    }

    /// <summary>Whether an answer came from a system source rather than being typed.</summary>
    private static bool FromASystem(PartAnswer answer) => answer.Source is "matter" or "directory" or "computed";
}
