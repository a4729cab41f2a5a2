/*
 * Sorts the game's denizen prefabs into five named sets by matching substrings of each prefab's
 * lowercase name. The sets are built lazily on the first Get and cached until Reset. A prefab may
 * land in several sets, and the build logs each set's count and, when any set is empty, a sample
 * of database names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BrisaVio
{
    /// <summary>
    /// Classifies the game's own denizen prefabs for the artifact's bundled
    /// replacement sets (Infected, Spooky, Small, Face, Remains).
    /// </summary>
    internal static class DenizenCatalog
    {
        /// <summary>
        /// Set keys passed to Get; Spooky and Face also serve as name substrings during the build.
        /// </summary>
        internal const string Infected = "infected";
        internal const string Spooky = "spooky";
        internal const string Small = "small";
        internal const string Face = "face";
        internal const string Remains = "remains";

        private static readonly Dictionary<string, List<GameObject>> Sets =
            new Dictionary<string, List<GameObject>>();
        /// <summary>
        /// Set before the build does any work, so a build that fails or finds no database is not
        /// retried until Reset.
        /// </summary>
        private static bool _built;

        internal static void Reset()
        {
            Sets.Clear();
            _built = false;
        }

        /// <summary>
        /// Returns the cached list for a category, which is shared, so changes a caller makes to it
        /// persist. An unknown category gets a new empty list that is not stored.
        /// </summary>
        internal static List<GameObject> Get(string category)
        {
            if (!_built) Build();
            List<GameObject> result;
            return Sets.TryGetValue(category, out result) ? result : new List<GameObject>();
        }

        private static void Build()
        {
            _built = true;
            Sets.Clear();
            try
            {
                System.Collections.IList denizens = VanillaAssets.Denizens();
                if (denizens == null)
                {
                    WKLog.Warn("DenizenCatalog: denizen database unavailable.");
                    return;
                }
                for (int i = 0; i < denizens.Count; i++)
                {
                    // Database entries may be prefabs or components; a component stands for its
                    // GameObject, and anything else is skipped.
                    GameObject prefab = denizens[i] as GameObject;
                    if (prefab == null)
                    {
                        Component c = denizens[i] as Component;
                        prefab = c == null ? null : c.gameObject;
                    }
                    if (prefab == null) continue;
                    string name = prefab.name.ToLowerInvariant();

                    // The tests are independent rather than else-if: a prefab named dead_rat, for
                    // example, joins both Small and Remains.
                    if (name.Contains("phage") || name.Contains("barnacle")
                        || name.Contains("fungus") || name.Contains("spore"))
                        Add(Infected, prefab);
                    if (name.Contains("mask") || name.Contains(Spooky))
                        Add(Spooky, prefab);
                    // These are plain substring checks, so a short pattern such as rat or tick
                    // also matches any longer name that contains it.
                    if (name.Contains("critter") || name.Contains("crawler") || name.Contains("roach")
                        || name.Contains("hopper") || name.Contains("rat") || name.Contains("bug")
                        || name.Contains("grub") || name.Contains("slug") || name.Contains("gasbag")
                        || name.Contains("vent") || name.Contains("tick") || name.Contains("swarm")
                        || name.Contains("moth") || name.Contains("larva") || name.Contains("worm"))
                        Add(Small, prefab);
                    if (name.Contains(Face)) Add(Face, prefab);
                    if (name.Contains("remain") || name.Contains("corpse")
                        || name.Contains("skeleton") || name.Contains("dead"))
                        Add(Remains, prefab);
                }
                WKLog.Info("DenizenCatalog: infected=" + Count(Infected) + " spooky=" + Count(Spooky)
                           + " small=" + Count(Small) + " face=" + Count(Face) + " remains=" + Count(Remains) + ".");
                LogSamples(denizens);
            }
            catch (Exception ex)
            {
                WKLog.Warn("DenizenCatalog failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Collects up to 12 entry names and warns with them only when at least one set came out
        /// empty; its own errors are ignored.
        /// </summary>
        private static void LogSamples(System.Collections.IList denizens)
        {
            try
            {
                System.Text.StringBuilder names = new System.Text.StringBuilder();
                int printed = 0;
                for (int i = 0; denizens != null && i < denizens.Count && printed < 12; i++)
                {
                    GameObject p = VanillaAssets.AsGameObject(denizens[i]);
                    if (p == null) continue;
                    if (names.Length > 0) names.Append(", ");
                    names.Append(p.name);
                    printed++;
                }
                bool sparse = Count(Infected) == 0 || Count(Spooky) == 0 || Count(Small) == 0
                              || Count(Face) == 0 || Count(Remains) == 0;
                if (sparse) WKLog.Warn("DenizenCatalog: database sample [" + names + "].");
            }
            catch { }
        }

        /// <summary>
        /// Creates the category list on first use and skips a prefab already in it, so a duplicate
        /// database entry counts once.
        /// </summary>
        private static void Add(string category, GameObject prefab)
        {
            List<GameObject> list;
            if (!Sets.TryGetValue(category, out list))
            {
                list = new List<GameObject>();
                Sets[category] = list;
            }
            if (!list.Contains(prefab)) list.Add(prefab);
        }

        private static int Count(string category)
        {
            List<GameObject> list;
            return Sets.TryGetValue(category, out list) ? list.Count : 0;
        }
    }
}
