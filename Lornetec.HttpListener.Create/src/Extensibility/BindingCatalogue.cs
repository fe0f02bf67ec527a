using System;
using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>The firm's data sources, as the pane offers them and the template's bindings are checked against them.</summary>
/// <param name="resolvers">The sources' registry.</param>
/// <param name="matterFields">The firm's declared matter fields, read fresh per call.</param>
public sealed class BindingCatalogue(
  BindingResolverRegistry resolvers,
  Func<IReadOnlyList<MatterField>> matterFields)
{
  /// <summary>The registry of binding sources.</summary>
  public BindingResolverRegistry Resolvers { get; } = resolvers;

  /// <summary>Why a path is not the firm's, or <see langword="null"/> when it is.</summary>
  /// <param name="path">The path as a template would record it.</param>
  public string? Reason(string path) => this.Reason(path, matterFields());

  /// <summary>Why a path is not the firm's, against a set of declared fields read once.</summary>
  private string? Reason(string path, IReadOnlyList<MatterField> declared)
  {
    // A path no source knows cannot be filled.
    if (!this.Resolvers.Knows(path))
      return "which is not a path Create fills";

    // A custom path must name one of the firm's declared fields.
    string? name = MatterResolver.CustomName(path);
    // When CustomName gives no name, a known path is enough. Field names compare ordinally, so
    // "matter.custom.Region" passes only when a field named exactly "Region" is declared.
    if (name == null || declared.Any(field => field.Name == name))
      return null;

    // The declared names are listed so the reason shows which names the path could use instead.
    if (declared.Count != 0)
      return "which is not one of the firm's matter fields ("
        + string.Join(", ", declared.Select(field => field.Name))
        + ")";

    // With no declared fields, every custom path fails, and the reason avoids listing an empty
    // set.
    return "a firm matter field, but the firm's settings declare none";
  }

  /// <summary>The published version's bindings the firm's settings cannot fill.</summary>
  /// <param name="version">The version to check.</param>
  /// <returns>One problem per bound question; none, when every path is Create's to fill.</returns>
  public IReadOnlyList<BindingProblem> Problems(Template version) =>
    this.Problems(version, matterFields());

  /// <summary>The published version's bindings the firm's settings cannot fill, against a set of declared fields read once.</summary>
  public IReadOnlyList<BindingProblem> Problems(Template version, IReadOnlyList<MatterField> declared) =>
    [.. version.Fields
        .Where(field => field.Binding is not null)
        .Select(field => new { Field = field, Reason = this.Reason(field.Binding!.EntityPath, declared) })
        .Where(bound => bound.Reason is not null)
        .Select(bound => new BindingProblem
          {
            FieldId = bound.Field.Id,
            Path = bound.Field.Binding!.EntityPath!,
            Reason = bound.Reason!
          })];

  /// <summary>The draft's binding problems, leaving out bindings the last publish already had unchanged.</summary>
  /// <param name="draft">The version being published.</param>
  /// <param name="published">The last version the firm published, or <see langword="null"/> when none.</param>
  /// <returns>The problems not already present in the last publish.</returns>
  public IReadOnlyList<BindingProblem> NewProblems(Template draft, Template? published)
  {
    // A question keeps its earlier ids across a rename (PreviousIds): a binding is
    // unchanged when any of its ids had the same path in the last publish.
    Dictionary<string, string?> before = (published?.Fields ?? [])
      .Where(field => field.Binding is not null)
      .GroupBy(field => field.Id, StringComparer.Ordinal)
      .ToDictionary(group => group.Key, group => group.First().Binding!.EntityPath, StringComparer.Ordinal);

    // A draft field is unchanged when its current id or any earlier id had the same path in the
    // last publish. A changed path counts as new. Example: a question renamed from "client" to
    // "party", still bound to "matter.client.name", matches "client" and is left out. With no
    // published version, nothing is unchanged. If the published version repeats an id, the first
    // field with that id supplies the path.
    HashSet<string> unchanged = draft.Fields
      .Where(field =>
        field.Binding is not null
        && field.PreviousIds
          .Prepend(field.Id)
          .Any(id => before.TryGetValue(id, out string? path) && path == field.Binding!.EntityPath))
      .Select(field => field.Id)
      .ToHashSet(StringComparer.Ordinal);

    // Problems(draft) reads the declared fields afresh. An unchanged binding that the current
    // settings can no longer fill is still left out, because filtering goes by FieldId only.
    List<BindingProblem> problems = this.Problems(draft)
      .Where(problem => !unchanged.Contains(problem.FieldId))
      .ToList();

    return [.. problems];
  }

  /// <summary>What the field and summary dialogs offer to bind to, one entry per path.</summary>
  public IReadOnlyList<TemplateBinding> Offered()
  {
    List<TemplateBinding>  result = [];

    // Only matter and directory sources are offered, one entry per path. Other registered
    // resolvers still count in Reason but are not offered.
    result.AddRange(
      this.Resolvers.Resolvers
        .Where(resolver => resolver is MatterResolver or DirectoryResolver)
        .SelectMany(resolver => resolver.Paths.Select(path => new TemplateBinding
        {
          SourceId = resolver is MatterResolver ? "matter" : "activeDirectory",
          EntityPath = path
        })));

    // And the custom entries the firm has declared, in the binding form.
    result.AddRange(matterFields().Select(field => new TemplateBinding
    {
      SourceId = "matter",
      EntityPath = "matter.custom." + field.Name
    }));

    return [.. result];
  }

  /// <summary>The single sentence a refusal carries when the firm's settings cannot fill the design.</summary>
  /// <param name="problems">What the catalogue discovered checking the version, possibly none.</param>
  /// <returns>The sentence, or <see langword="null"/> when there is nothing to report.</returns>
  public static string? Refusal(IReadOnlyList<BindingProblem> problems) =>
    problems.Count == 0
      ? null
      : $"question '{problems[0].FieldId}' is bound to '{problems[0].Path}', {problems[0].Reason}";
}
