using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ducking
{
    /// <summary>
    /// Assigns each project (by repo) a DISTINCT animal, driven by the animal ICONS on disk.
    /// Only animals that have BOTH icons/&lt;x&gt;.png (shapes) AND sounds/&lt;x&gt;.wav are available — so a
    /// project can never get an animal whose icon is missing. Persisted, so a project keeps its animal.
    /// </summary>
    public static class AnimalAssign
    {
        /// <summary>
        /// Resolved against the executable's folder, so the icon set travels with the build rather
        /// than the working directory.
        /// </summary>
        static string IconsDir => Path.Combine(AppContext.BaseDirectory, "icons");
        internal static string SoundsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "hooks", "sounds");

        /// <summary>All animals that have both an icon png and a sound wav.</summary>
        public static List<string> Available()
        {
            var list = new List<string>();
            try
            {
                // A missing or unreadable sounds folder lands in the catch and yields an empty
                // pool, which makes Assign return null and Recycle do nothing.
                foreach (var wav in Directory.GetFiles(SoundsDir, "*.wav"))
                {
                    // Lower-cased so Pick can match animal names against the lower-cased repo
                    // text.
                    var name = Path.GetFileNameWithoutExtension(wav).ToLowerInvariant();
                    if (File.Exists(Path.Combine(IconsDir, name + ".png")))
                        list.Add(name);
                }
            }
            catch { }
            // Sorted so the pool order does not depend on file-system enumeration order; Pick
            // indexes into it by hash, so the order must be stable.
            list.Sort();
            return list;
        }

        /// <summary>Assign a distinct animal to a repo the first time it is seen; already-assigned repos keep theirs.</summary>
        public static string Assign(string repo)
        {
            // Null means "nothing new assigned": blank repos and repos already mapped leave the
            // config untouched and skip the save.
            if (string.IsNullOrWhiteSpace(repo) || Config.Animals.ContainsKey(repo)) return null;
            var pool = Available();
            if (pool.Count == 0) return null;

            // Case-insensitive, matching the Animals dictionary, so an animal stored with
            // different casing still counts as taken.
            var used = new HashSet<string>(Config.Animals.Values, StringComparer.OrdinalIgnoreCase);
            var pick = Pick(pool, used, repo);
            Config.Animals[repo] = pick;
            Config.Save();
            App.Log($"animal-assigned {repo} -> {pick}");
            return pick;
        }

        /// <summary>Recycle: give every project a DISTINCT animal — unique per project,
        /// never reusing an animal across projects (only projects beyond the pool size can repeat).</summary>
        public static void Recycle()
        {
            var pool = Available();
            if (pool.Count == 0) return;

            var repos = Store.Items().Select(i => i.repo).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var newMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // 1) reserve each repo's current animal while it is still distinct (stability)
            foreach (var repo in repos)
            {
                // chosen.Add fails for a second repo holding the same animal, so only the first
                // keeps it and the duplicate falls through to step 2. An animal no longer in the
                // pool is also dropped here.
                if (Config.Animals.TryGetValue(repo, out var cur) && pool.Contains(cur) && chosen.Add(cur))
                    newMap[repo] = cur;
            }
            // 2) give the rest a fresh unused animal
            foreach (var repo in repos)
            {
                if (newMap.ContainsKey(repo)) continue;
                var pick = Pick(pool, chosen, repo);
                // Added even when Pick had to repeat; a second Add of the same name is a harmless
                // no-op.
                chosen.Add(pick);
                newMap[repo] = pick;
            }

            // Merged rather than replaced, so mappings for repos no longer in the Store are kept.
            foreach (var kv in newMap) Config.Animals[kv.Key] = kv.Value;
            Config.Save();
            App.Log($"animals recycled ({newMap.Count} projects)");
        }

        static string Pick(List<string> pool, HashSet<string> used, string repo)
        {
            var r = (repo ?? "").ToLowerInvariant();
            // prefer an animal whose name appears in the repo, else an unused one, else any (repeat)
            foreach (var a in pool)
                if (!used.Contains(a) && r.Contains(a)) return a;
            var unused = pool.Where(a => !used.Contains(a)).ToList();
            // Once every animal is taken, the whole pool is used and projects beyond the pool size
            // repeat animals.
            var candidates = unused.Count > 0 ? unused : pool;
            // The uint casts keep the index non-negative even when the hash wraps negative. The
            // string hash is fixed, so the same repo and pool always give the same pick across
            // runs.
            return candidates[(int)((uint)StableHash(repo ?? "") % (uint)candidates.Count)];
        }

        /// <summary>
        /// Overflow wraps on purpose inside unchecked. This hash does not vary per process the way
        /// string.GetHashCode does.
        /// </summary>
        static int StableHash(string s) { unchecked { int h = 23; foreach (char c in s) h = h * 31 + c; return h; } }
    }
}
