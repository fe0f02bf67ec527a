/*
 * Builds and reshapes dictionaries of part answers keyed by field id. Typed wraps plain string
 * answers with each field's type and origin, and Values and Origins split them apart again.
 * Renamed carries entries across template versions by following each field's previous ids.
 * Migrated combines that with TemplateVersions.Migrate, so an answer whose value survived
 * unchanged keeps its stored type and origin.
 */
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public static class PartAnswers
{
    public static Dictionary<string, PartAnswer> Typed
    (
        Template template,
        IReadOnlyDictionary<string, string> answers,
        IReadOnlyDictionary<string, AnswerOrigin>? origins
    )
    {
        var typed = new Dictionary<string, PartAnswer>(StringComparer.Ordinal);
        foreach (var (id, value) in answers)
        {
            // A null origins map, or an id missing from it, falls back to AnswerOrigin.Unknown.
            var origin = origins?.GetValueOrDefault(id) ?? AnswerOrigin.Unknown;
            typed[id] = new()
            {
                Value = value,
                Type = ListAnswers.AnyField(template, id)?.Type,
                Source = origin.Source,
                From = origin.From
            };
        }

        return typed;
    }

    public static Dictionary<string, string> Values
    (
        IReadOnlyDictionary<string, PartAnswer> answers
    ) => answers.ToDictionary(static answer => answer.Key, static answer => answer.Value.Value, StringComparer.Ordinal);

    public static Dictionary<string, AnswerOrigin> Origins
    (
        IReadOnlyDictionary<string, PartAnswer> answers
    ) => answers.ToDictionary(static answer => answer.Key, static answer => answer.Value.Origin, StringComparer.Ordinal);

    public static Dictionary<string, T> Renamed<T>
    (
        ITemplateLibrary library,
        string templateId,
        int from,
        int to,
        IReadOnlyDictionary<string, T> perAnswer
    )
    {
        // Works on a copy, so perAnswer is left as it was.
        var renamed = new Dictionary<string, T>(perAnswer, StringComparer.Ordinal);
        // Only versions after from, up to and including to, are used. A rename chain such as name
        // to fullName in version 2, then fullName to displayName in version 3, ends under
        // displayName.
        foreach (var version in library.Versions(templateId).Where(version => version > from && version <= to))
        {
            foreach (var field in library.Find(templateId, version)?.Fields ?? [])
            {
                foreach (var previousId in field.PreviousIds)
                {
                    // TryAdd keeps any entry already under the new id, and in that case the moved
                    // value is dropped.
                    if (renamed.Remove(previousId, out var kept))
                    {
                        renamed.TryAdd(field.Id, kept);
                    }
                }
            }
        }

        return renamed;
    }

    public static Dictionary<string, PartAnswer> Migrated
    (
        ITemplateLibrary library,
        DocumentPartContent part,
        int to
    )
    {
        var edited = TemplateVersions.Migrate(library, part.TemplateId, part.TemplateVersion, to, part.Values);
        // Starts from an identity map of the stored ids, so after renaming each current id points
        // back to its key in part.Answers.
        var original = Renamed
        (
            library,
            part.TemplateId,
            part.TemplateVersion,
            to,
            part.Answers.Keys.ToDictionary(static id => id, static id => id, StringComparer.Ordinal)
        );
        var template = library.Find(part.TemplateId, to);
        var migrated = new Dictionary<string, PartAnswer>(StringComparer.Ordinal);
        foreach (var (id, value) in edited)
        {
            var found = original.TryGetValue(id, out var was)
                ? part.Answers.GetValueOrDefault(was)
                : null;
            // With no stored answer, a fresh one is built with no origin. A changed value keeps
            // the stored origin but takes the new value and the type from the target template. An
            // unchanged value reuses the stored answer as it is.
            migrated[id] = found == null
                ? new()
                    {
                        Value = value,
                        Type = template == null ? null : ListAnswers.AnyField(template, id)?.Type
                    }
                : found.Value != value
                    ? found with
                    {
                        Value = value,
                        Type = template == null ? null : ListAnswers.AnyField(template, id)?.Type
                    }
                : found;
        }

        return migrated;
    }
}
