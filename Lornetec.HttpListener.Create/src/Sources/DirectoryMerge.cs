/*
 * Folds a directory sync's user list into a deep clone of the existing directory data, so the
 * caller's node is left unchanged, and returns the result. Merge first indexes the prior people by
 * id. It then rebuilds the people array in the order the users arrive and stamps defaultUserId,
 * source and syncedAt. Small helpers derive each person's logins and initials and read string
 * values out of nodes.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Lornetec.HttpListener.Create.Sources;

// Folds a directory sync's answer into the directory data file: people keyed
// on id, each keeping whatever its prior entry held beyond the fields written here.
public static class DirectoryMerge
{
    public static JsonObject Merge(DirectoryUser me, string managerId,
        IEnumerable<DirectoryUser> users, JsonNode? existing, string source, DateTimeOffset syncedAt)
    {
        var data = existing?.DeepClone() as JsonObject ?? new JsonObject();
        var priors = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        if (data["people"] is JsonArray previous)
            foreach (var entry in previous.OfType<JsonObject>())
            {
                var id = Text(entry["id"]);
                // TryAdd keeps the first prior entry for an id, and entries without a string id
                // are never carried forward.
                if (id is { Length: > 0 }) priors.TryAdd(id, entry);
            }
        var people = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var user in users)
        {
            // A blank id or an id already taken is skipped, so the first user with each id wins.
            if (string.IsNullOrWhiteSpace(user.Id) || !seen.Add(user.Id)) continue;
            // The clone keeps the prior entry's extra keys, and the new array needs its own node
            // because a JsonNode can have only one parent.
            var entry = priors.TryGetValue(user.Id, out var held) ? (JsonObject)held.DeepClone() : new JsonObject();
            var name = string.IsNullOrWhiteSpace(user.Name) ? user.Id : user.Name.Trim();
            entry["id"] = user.Id;
            entry["name"] = name;
            entry["title"] = user.Title ?? string.Empty;
            entry["office"] = user.Office ?? string.Empty;
            entry["department"] = user.Department ?? string.Empty;
            entry["initials"] = Initials(name);
            entry["phone"] = user.Phone ?? string.Empty;
            entry["email"] = user.Email ?? string.Empty;
            // A blank admission leaves any prior admission in place.
            if (!string.IsNullOrWhiteSpace(user.Admission)) entry["admission"] = user.Admission.Trim();
            entry["logins"] = new JsonArray(LoginsOf(user.WindowsLogin, user.UserPrincipalName).Select(login => (JsonNode)login).ToArray());
            // Only the signed-in user's entry gets managerId.
            if (user.Id == me.Id && !string.IsNullOrWhiteSpace(managerId)) entry["managerId"] = managerId;
            people.Add(entry);
        }
        data["people"] = people;
        if (!string.IsNullOrWhiteSpace(me.Id)) data["defaultUserId"] = me.Id;
        data["source"] = source;
        data["syncedAt"] = syncedAt.ToString("O", CultureInfo.InvariantCulture);
        // entities not marked as coming from the firm start afresh
        if (Text(data["entitiesFrom"]) != "firm") data["entities"] = new JsonObject();
        return data;
    }

    // the work login first, then the principal name's local part and the whole principal name
    private static IEnumerable<string> LoginsOf(string? windowsLogin, string? userPrincipalName)
    {
        var logins = new List<string>();
        if (!string.IsNullOrWhiteSpace(windowsLogin)) logins.Add(windowsLogin.Trim());
        if (!string.IsNullOrWhiteSpace(userPrincipalName))
        {
            var at = userPrincipalName.IndexOf('@', StringComparison.Ordinal);
            if (at > 0) logins.Add(userPrincipalName[..at]);
            logins.Add(userPrincipalName);
        }
        // Case-insensitive, keeping the first seen: "ANN" and "ann" leave "ANN".
        return logins.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "ann de vries" gives "ADV"; RemoveEmptyEntries makes sure each part has a first character.
    /// </summary>
    private static string Initials(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0])));

    /// <summary>
    /// Gives null for a missing node or a non-string value.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
