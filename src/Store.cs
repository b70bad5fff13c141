/*
 * Keeps one item per repository in memory and mirrors the whole map to items.json under
 * App.DataDir. Load replaces the map at startup. Each mutating method works inside one shared
 * lock, changes items in place, and calls Save only when something changed. Save writes the entire
 * dictionary each time. Items hands back a newest-first snapshot of the list.
 */
using System.IO;
using System.Text.Json;

namespace Ducking;

public static class Store
{
    /// <summary>
    /// Keys compare case-insensitively, so events for "Foo" and "foo" update the same item.
    /// </summary>
    public static Dictionary<string, Item> ByRepo = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();
    private static string FilePath => Path.Combine(App.DataDir, "items.json");

    public static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Item>>(File.ReadAllText(FilePath));
                // The deserializer builds a dictionary with case-sensitive keys, so the loaded map
                // is copied to restore case-insensitive lookup. A missing file or any read or
                // parse error leaves the current map unchanged.
                if (loaded != null)
                    ByRepo = new Dictionary<string, Item>(loaded, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
    }

    /// <summary>Apply a new event and return the resulting item state.</summary>
    public static Item Upsert(Ev e)
    {
        lock (_lock)
        {
            // Events with a null or blank repo all share a single "unknown" item.
            var repo = string.IsNullOrWhiteSpace(e.repo) ? "unknown" : e.repo;
            if (!ByRepo.TryGetValue(repo, out var it))
            {
                it = new Item { repo = repo };
                ByRepo[repo] = it;
            }
            it.sound = e.sound;
            it.sessionId = e.sessionId;
            it.text = e.text;
            it.file = e.file;
            it.cwd = e.cwd;
            // Every new event clears the summary and resets read and hidden, so the item shows
            // again as unread.
            it.summary = "";
            // A zero or negative event time falls back to the current Unix time in milliseconds.
            it.ts = e.ts > 0 ? e.ts : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            it.read = false;
            it.hidden = false;
            Save();
            return it;
        }
    }

    public static List<string> MarkReadBySession(string sessionId)
    {
        var n = new List<string>();
        lock (_lock)
        {
            foreach (var (repo, it) in ByRepo)
                if (it.sessionId == sessionId && (!it.read || it.hidden))
                {
                    it.read = true;
                    it.hidden = false;
                    n.Add(repo);
                }
            if (n.Count > 0) Save();
        }
        return n;
    }

    public static void HideRepo(string repo)
    {
        lock (_lock)
        {
            // Saves only when the item was not already hidden. An unknown repo does nothing.
            if (ByRepo.TryGetValue(repo, out var it) && !it.hidden)
            {
                it.hidden = true;
                Save();
            }
        }
    }

    public static List<string> MarkAllRead()
    {
        var n = new List<string>();
        lock (_lock)
        {
            foreach (var (repo, it) in ByRepo)
                if (!it.read)
                {
                    it.read = true;
                    n.Add(repo);
                }
            if (n.Count > 0) Save();
        }
        return n;
    }

    public static List<string> RemoveBySession(string sessionId)
    {
        var removed = new List<string>();
        lock (_lock)
        {
            // The matching keys are copied to a list first, because removing entries from a
            // dictionary while enumerating it throws.
            foreach (var repo in ByRepo.Where(kv => kv.Value.sessionId == sessionId)
                                       .Select(kv => kv.Key).ToList())
            {
                ByRepo.Remove(repo);
                removed.Add(repo);
            }
            if (removed.Count > 0) Save();
        }
        return removed;
    }

    public static List<Item> Items()
    {
        // The list is a new copy, but the Item objects in it are the live ones held by the store.
        lock (_lock) return ByRepo.Values.OrderByDescending(i => i.ts).ToList();
    }

    public static void Save()
    {
        // Save takes no lock of its own; the mutators call it while holding theirs. A failed write
        // is ignored, so memory keeps the change without the file.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(ByRepo)); }
        catch { }
    }
}
