/*
 * Loads one JSON object at construction and answers reads from memory. Each set updates memory
 * first and then rewrites the file, all under one lock so concurrent writers cannot interleave.
 */
using System.Text.Json.Nodes;

namespace DeskPet.Shell;

/// Preferences in a small JSON file: read once, written whole (through a temporary file) on each set.
public sealed class FilePrefs
{
    private readonly string path;
    private readonly JsonObject values;
    private readonly object gate = new();

    public FilePrefs(string path)
    {
        this.path = path;
        // A missing file, bad JSON or a top-level value that is not an object all leave an empty
        // object.
        try { values = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? []; }
        catch { values = []; }
    }

    public bool has(string key) { lock (gate) return values.ContainsKey(key); }

    public string? getString(string key)
    {
        // Returns null both for an absent key and for a value that is not a string.
        lock (gate) return values[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    public void set(string key, JsonNode value)
    {
        lock (gate)
        {
            values[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temp = path + ".tmp";
                File.WriteAllText(temp, values.ToJsonString());
                // The rename replaces the file in one step, so an interrupted write leaves the old
                // file intact; a failure is only logged and the new value stays in memory.
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception e) { Log.error("prefs", e); }
        }
    }
}
