using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>Reads and writes single values in a user settings JSON file: read-modify-write keeps every other key
/// exactly as it is.</summary>
public sealed class UserSettingsFile(string path)
{
    /// <summary>The dotted key's value when the file holds one; <c>null</c> when it is absent, is not an object down
    /// the way, or its file cannot be read.</summary>
    public string? Read(string key)
    {
        JsonNode? node = Load();
        foreach (var segment in key.Split('.'))
        {
            // A non-object on the way makes the value null, for example a string at a when a.b is
            // asked for.
            node = node is JsonObject obj ? obj[segment] : null;
        }

        // Only non-empty strings read back; numbers, booleans and empty strings give null.
        return node is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;
    }

    /// <summary>Writes the dotted key's value, other keys kept exactly; blank or <c>null</c> removes the key.</summary>
    public void Write(string key, string? value) =>
        // The whole read-modify-write under the store's one lock.
        StoreLock.With(path, () => WriteHeld(key, value));

    private void WriteHeld(string key, string? value)
    {
        // A root that is not an object, or a missing or broken file, starts from an empty object.
        var document = LoadToWrite() as JsonObject ?? new JsonObject();
        var segments = key.Split('.');
        var node = document;
        foreach (var segment in segments[..^1])
        {
            if (node[segment] is not JsonObject child)
            {
                node[segment] = child = new JsonObject();
            }

            node = child;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            node.Remove(segments[^1]);
        }
        else
        {
            node[segments[^1]] = value.Trim();
        }

        // Objects on the key's path that are left empty are removed, innermost first. Clearing
        // a.b from {"a":{"b":"x"}} leaves {}.
        for (var depth = segments.Length - 1; depth > 0 && node.Count == 0; depth--)
        {
            var parent = (JsonObject)node.Parent!;
            parent.Remove(segments[depth - 1]);
            node = parent;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteAllText(path, document.ToJsonString(Indented));
    }

    // A read this write trusts as a whole file: an I/O failure is retried a bounded number of times. A file that
    // does not parse is rewritten from {} like a first one.
    private JsonNode? LoadToWrite()
    {
        // After an I/O failure, attempts 1 to 19 sleep 10, 20 … 190 ms, about 1.9 s in all. The
        // twentieth failure is thrown.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return File.Exists(path) ? JsonNode.Parse(AtomicFile.ReadAllText(path)) : null;
            }
            catch (JsonException)
            {
                return null;
            }
            catch (IOException) when (attempt < ReadAttempts)
            {
                Thread.Sleep(10 * attempt);
            }
        }
    }

    private JsonNode? Load()
    {
        try
        {
            return File.Exists(path) ? JsonNode.Parse(AtomicFile.ReadAllText(path)) : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return null;
        }
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>How many times a read for a write is tried before an I/O failure gives up.</summary>
    private const int ReadAttempts = 20;
}
