/*
 * Holds the app's settings and the repo-to-animal map in static properties, read from config.json
 * in App.DataDir by Load and written back whole by Save after each change. Load keeps the defaults
 * below for anything missing; an error stops loading, and properties not yet read keep their
 * values. AnimalFor resolves a repo's sound name from the map.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Ducking
{
    /// <summary>App preferences persisted as JSON in %LOCALAPPDATA%\Ducking\config.json.</summary>
    public static class Config
    {
        public static bool NoDuck { get; set; } = false;   // silence the animal sounds; keep duck + voices
        public static bool DontSpeak { get; set; } = false; // global mute of speech: Kokoro paused
        /// <summary>
        /// Keys are compared ignoring case, so "Repo" and "repo" share one animal; Load rebuilds
        /// the map with the same comparer.
        /// </summary>
        public static Dictionary<string, string> Animals { get; set; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        public static bool RecycledV1 { get; set; } = false;   // whether the one-time animal recycle has run

        static string FilePath => Path.Combine(App.DataDir, "config.json");

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                var r = doc.RootElement;
                // Only a JSON true sets a flag; false, strings or numbers all read as false.
                if (r.TryGetProperty("noDuck", out var nd)) NoDuck = nd.ValueKind == JsonValueKind.True;
                if (r.TryGetProperty("dontSpeak", out var ds)) DontSpeak = ds.ValueKind == JsonValueKind.True;
                if (r.TryGetProperty("recycledV1", out var rv)) RecycledV1 = rv.ValueKind == JsonValueKind.True;
                if (r.TryGetProperty("animals", out var an) && an.ValueKind == JsonValueKind.Object)
                {
                    var dict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                    foreach (var p in an.EnumerateObject())
                    {
                        var v = p.Value.GetString();
                        // Entries with an empty or null value are dropped; a non-string value
                        // makes GetString throw, which ends loading through the catch below.
                        if (!string.IsNullOrEmpty(v)) dict[p.Name] = v!;
                    }
                    Animals = dict;
                }
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                // Property names match what Load reads back; Animals is written as a JSON object
                // mapping repo to animal name.
                var obj = new { noDuck = NoDuck, dontSpeak = DontSpeak, recycledV1 = RecycledV1, animals = Animals };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(obj));
            }
            catch { }
        }

        /// <summary>Sound name for a repo's animal (the assigned one), falling back to the stable per-item sound.</summary>
        public static string AnimalFor(string repo, string fallbackSound)
        {
            // Example: with Animals = {"myrepo": "duck"}, AnimalFor("MyRepo", "bell") returns
            // "duck"; an unknown or blank repo returns "bell", and a null fallback gives "".
            return (!string.IsNullOrWhiteSpace(repo) && Animals.TryGetValue(repo, out var a) && !string.IsNullOrEmpty(a)) ? a : fallbackSound ?? "";
        }
    }
}
