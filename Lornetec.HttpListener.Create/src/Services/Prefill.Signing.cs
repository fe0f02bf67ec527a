using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class Prefill
{
    private static readonly IReadOnlySet<string> SignedPaths = new HashSet<string>(StringComparer.Ordinal)
    {
        "signature(author)", "signature(author, office)", "representative(author)", "entity(office)",
    };

    // Fills the signature fields from the directory record of the author named in the answers.
    public Dictionary<string, string> WithSignatures(
        Template template, IReadOnlyDictionary<string, string> answers)
    {
        // Works on an ordinal copy, so the caller's answers are never changed.
        var result = new Dictionary<string, string>(answers, StringComparer.Ordinal);
        var question = Authors.Question(template);
        var chosen = question is null ? string.Empty : answers.GetValueOrDefault(question.Id)?.Trim() ?? string.Empty;
        var matches = Authors.Named(chosen, _directory);
        // Leaves the answers as given when no name is chosen, when the name matches more than one
        // person, or when the directory is empty. Only zero or one match gets past this point.
        if (chosen.Length is 0 || matches.Count > 1 || _directory.People().Count is 0) return result;
        var author = matches.Count is 1 ? matches[0] : null;

        var context = new BindingContext
        {
            Directory = _directory, User = _directory.CurrentUser(), Author = author,
            Now = _clock.GetLocalNow(), Culture = _culture,
        };

        // With no directory record for the chosen name, the name itself stands in for the signature;
        // the office has nothing to go on and is dropped.
        foreach (var field in template.Fields.Where(field =>
        {
            // Only computed fields bound to one of the signing paths are rewritten.
            if (field.Type is not "computed") return false;
            var path = field.Binding?.EntityPath;
            return path is not null && SignedPaths.Contains(path);
        }))
        {
            var path = field.Binding!.EntityPath;
            var value = author is not null ? _resolvers.Resolve(path, context) : path == "entity(office)" ? null : chosen;
            // A blank result removes the field, so a signature from an earlier author does not
            // linger.
            if (string.IsNullOrWhiteSpace(value)) result.Remove(field.Id);
            else result[field.Id] = value;
        }

        return result;
    }
}
