/*
 * Checks, before a source is published, whether its saved iManage settings would file documents
 * where its profile says, and returns blocking problems and softer warnings separately. CheckAsync
 * reads the account's access first and stops at the first failure there. It then picks one
 * library, checks any fixed class and subclass against it, and fetches one sample workspace. That
 * sample is shared by the folder check and the profile check, so both judge the same workspace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Whether the files a source was wired to hold would reach its profile.
///
/// A profile that misses leaves the settings page green: every lawyer signs in, shows the
/// settings, and publishes files that file nowhere useful. Checked once, when the source is
/// published, against the same reads a live import already makes.
/// </summary>
public static partial class ImanageReadiness
{
    /// <summary>
    /// Profile values that start with this prefix name a field of the workspace rather than a fixed
    /// value.
    /// </summary>
    const string WorkspacePrefix = "workspace.";

    /// <summary>
    /// Matches custom1 through custom30 exactly: custom7 and custom30 match, while custom0,
    /// custom05 and custom31 do not.
    /// </summary>
    [GeneratedRegex("^custom([1-9]|[12][0-9]|30)$", RegexOptions.CultureInvariant)]
    private static partial Regex CustomField();

    /// <summary>
    /// What an administrator should hear after this connection is saved — blockers about filing as
    /// profiled, and warnings where the reads the check needs weren't available.
    /// </summary>
    public static async Task<(IReadOnlyList<string> Problems, IReadOnlyList<string> Warnings)> CheckAsync(
        FirmConnection connection, IImanageWork work, CancellationToken cancellationToken)
    {
        var problems = new List<string>();
        var warnings = new List<string>();
        // Every message is prefixed with this name, which falls back to the Id when the label is
        // blank.
        var name = string.IsNullOrWhiteSpace(connection.Label) ? connection.Id : connection.Label.Trim();

        ImanageAccess access;
        // A signed-out or refused account ends the check at once with one problem, because no
        // later read could succeed.
        try { access = await work.AccessAsync(cancellationToken).ConfigureAwait(false); }
        catch (ImanageSignedOutException)
        {
            problems.Add($"{name}: sign in on its card under Connections, then publish again. Create checks its settings with your own iManage sign-in before every lawyer has them.");
            return (problems, warnings);
        }
        catch (ImanageRefusedException failure)
        {
            problems.Add($"{name}: {failure.Message} Check its server and app on its card under Connections.");
            return (problems, warnings);
        }
        // A problem reported by the access read is still a blocker, but the checks below go on.
        if (access.Problem is { } problem) problems.Add($"{name}: {problem}");
        if (access.Unseen is { Count: > 0 } unseen)
        {
            // With unseen ["A"] and seen ["B"], this reads "… names the A library, which your
            // iManage account can't see (you can see B). …".
            problems.Add($"{name} names the {string.Join(", ", unseen)} {(unseen.Count == 1 ? "library" : "libraries")}, which your iManage account can't see" +
                (access.Seen is { Count: > 0 } seen ? $" (you can see {string.Join(", ", seen)})" : string.Empty) +
                ". Pick one you can see, or ask your iManage admin for access.");
        }

        // What this source reads under is one subject for the whole check, so it is carried once.
        var libraries = access.Libraries ?? (string.IsNullOrWhiteSpace(connection.Library) ? [] : [connection.Library.Trim()]);
        // With no library, neither from access nor from the connection, there is nothing to check
        // against, so only what was found so far is returned.
        if (libraries.Count == 0) return (problems, warnings);
        // Only the first library is checked, even when access lists several.
        var library = libraries[0];
        // A missing profile becomes an empty one, so the class check and the profile check each
        // return without reading anything.
        var profile = FirmProfiles.Of(connection) ?? new Dictionary<string, string>(System.StringComparer.Ordinal);

        await CheckClassAsync(name, library, profile, work, problems, warnings, cancellationToken).ConfigureAwait(false);

        // The sample is fetched once, after the class check, which does not need a workspace.
        var sample = await SampleAsync(work, library, cancellationToken).ConfigureAwait(false);
        // The folder is checked only when there is both a sample workspace and a non-blank folder
        // setting.
        if (sample is not null && !string.IsNullOrWhiteSpace(connection.Folder))
            await CheckFolderAsync(name, sample, connection.Folder!, work, warnings, cancellationToken).ConfigureAwait(false);

        await CheckProfileAsync(name, library, sample, profile, work, warnings, cancellationToken).ConfigureAwait(false);
        return (problems, warnings);
    }

    /// <summary>
    /// Returns the literal of a value written as "=literal", so "= Letter " gives "Letter", while
    /// "=", "= " or any value without "=" give null.
    /// </summary>
    static string? Fixed(IReadOnlyDictionary<string, string> profile, string field) =>
        profile.TryGetValue(field, out var value) && value.StartsWith("=", StringComparison.Ordinal) &&
        value["=".Length..].Trim() is { Length: > 0 } literal ? literal : null;

    static async Task CheckClassAsync(string name, string library, IReadOnlyDictionary<string, string> profile,
        IImanageWork work, List<string> problems, List<string> warnings, CancellationToken cancellationToken)
    {
        // The class is checked only when the profile fixes it to a literal, since a value taken
        // from a field can't be known here.
        var wanted = Fixed(profile, "class");
        if (wanted is null) return;

        IReadOnlyList<ImanageClass> classes;
        // A refused read becomes a warning rather than a problem, because the class may still be
        // valid.
        try { classes = await work.ClassesAsync(library, cancellationToken).ConfigureAwait(false); }
        catch (ImanageRefusedException failure)
        {
            warnings.Add($"{name}: Create couldn't read the {library} library's document classes to check {wanted} ({failure.Message}).");
            return;
        }
        // A null class list is treated as nothing to judge, and no message is added.
        if (classes is null) return;

        // Class Ids are compared without regard to case.
        var found = classes.FirstOrDefault(each => string.Equals(each.Id, wanted, StringComparison.OrdinalIgnoreCase));
        if (found is null)
        {
            // At most 12 class Ids are listed, and ", and more" is added when the library has more
            // than 12.
            problems.Add($"{name} files documents as class {wanted}, which the {library} library doesn't have, so every filing would be refused. " +
                $"It has: {string.Join(", ", classes.Take(12).Select(each => each.Id))}{(classes.Count > 12 ? ", and more" : string.Empty)}.");
            return;
        }

        var subclass = Fixed(profile, "subclass");
        // A required subclass that the profile leaves unfixed is a blocker, even though the class
        // itself was found.
        if (subclass is null && found.SubclassRequired)
        {
            problems.Add($"{name}: class {found.Id} in the {library} library needs a subclass, and the profile sets none, " +
                "so every filing would be refused. Set its subclass in the profile.");
        }
        else if (subclass is not null && found.Subclasses is { } subclasses &&
            !subclasses.Any(each => string.Equals(each.Id, subclass, StringComparison.OrdinalIgnoreCase)))
        {
            // A named subclass is checked only when the class reports a subclass list, and the
            // listing is left out when that list is empty.
            problems.Add($"{name} files documents as subclass {subclass} of class {found.Id}, which the {library} library doesn't have" +
                $"{(subclasses.Count > 0 ? ". It has: " + string.Join(", ", subclasses.Take(12).Select(each => each.Id)) : string.Empty)}.");
        }
    }

    /// <summary>
    /// Returns the first recent workspace, or else the first of all workspaces, or else null; a
    /// refusal at either step is swallowed.
    /// </summary>
    static async Task<ImanageWorkspace?> SampleAsync(IImanageWork work, string library, CancellationToken cancellationToken)
    {
        try
        {
            var recent = await work.RecentWorkspacesAsync(library, cancellationToken).ConfigureAwait(false);
            if (recent is { Count: >= 1 } list) return list[0];
        }
        catch (ImanageRefusedException) { }
        // This step is reached when the recent list is empty, null or refused.
        try
        {
            var all = await work.WorkspacesAsync(library, ImanageWorkspaceSearch.All, cancellationToken).ConfigureAwait(false);
            return all is { Count: >= 1 } list ? list[0] : null;
        }
        catch (ImanageRefusedException) { return null; }
    }

    static async Task CheckFolderAsync(string name, ImanageWorkspace sample, string folder,
        IImanageWork work, List<string> warnings, CancellationToken cancellationToken)
    {
        // "Matters/ Correspondence/" splits into ["Matters", "Correspondence"], since empty parts
        // are dropped and each part is trimmed.
        var path = folder.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        try
        {
            // Starts at the sample workspace's top folders and moves down one level for each path
            // part, matching names without regard to case.
            var level = await work.FoldersAsync(sample.Id, cancellationToken).ConfigureAwait(false);
            for (var at = 0; at < path.Length; at++)
            {
                var next = level.FirstOrDefault(each => string.Equals(each.Name, path[at], StringComparison.OrdinalIgnoreCase));
                if (next is null)
                {
                    // The message names the path up to the part that is missing, so a missing
                    // "Correspondence" reads "Matters/Correspondence".
                    warnings.Add($"{name}: the {sample.Name} workspace has no {string.Join("/", path[..(at + 1)])} folder, so documents for matters like it " +
                        "would file to its nearest folder. Check the folder's name, or ask your records team to add it to each workspace.");
                    return;
                }
                // Subfolders are read only while more parts remain, so a one-part path needs a
                // single read.
                if (at < path.Length - 1) level = await work.SubfoldersAsync(next.Id, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (ImanageRefusedException failure)
        {
            // A refusal at any level gives one warning that names the whole configured folder.
            warnings.Add($"{name}: Create couldn't read the {sample.Name} workspace's folders to check {folder} ({failure.Message}).");
        }
    }

    static async Task CheckProfileAsync(string name, string library, ImanageWorkspace? sample,
        IReadOnlyDictionary<string, string> profile, IImanageWork work, List<string> warnings, CancellationToken cancellationToken)
    {
        // An empty profile has neither custom fields nor workspace fields to check.
        if (profile.Count == 0) return;

        IReadOnlyDictionary<string, string>? labels = null;
        // If the labels can't be read they stay null, and the custom-field name check below is
        // skipped.
        try { labels = await work.CustomFieldLabelsAsync(library, cancellationToken).ConfigureAwait(false); }
        catch (ImanageRefusedException) { }

        // fields is non-null only when a sample exists, so the workspace-field check below runs
        // only with a sample.
        var fields = sample is null ? null : ImanageWorkspaceConnector.Row(sample).Fields;
        foreach (var (field, value) in profile)
        {
            // A custom field with no label in the library is only a warning, and the check is
            // skipped when the library returns no labels at all.
            if (labels is { Count: > 0 } && CustomField().IsMatch(field) && !labels.ContainsKey(field))
                warnings.Add($"{name}'s profile sets {field}, which the {library} library has no name for. Check it is the field you mean.");

            // A workspace field the sample leaves empty fills what publish would then file as empty everywhere.
            if (fields is not null && value.StartsWith(WorkspacePrefix, StringComparison.Ordinal) &&
                SourceValue.Text(fields.GetValueOrDefault(value[WorkspacePrefix.Length..])).Trim().Length == 0)
                warnings.Add($"{name}'s profile fills {field} from {value}, which is empty on the {sample!.Name} workspace, so its documents would file with {field} unset.");
        }
    }
}
