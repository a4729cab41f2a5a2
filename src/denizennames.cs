/*
 * Looks up denizen prefab objects by case-insensitive name. It tries the VanillaAssets denizen
 * list first, then any loaded object outside a scene that carries a Denizen component. Hits are
 * cached. A miss is retried on every call, but its warning is logged only the first time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    /// <summary>Resolves denizen prefabs by name, caching hits and warning once per missing name.</summary>
    internal static class DenizenNames
    {
        /// <summary>
        /// Keys ignore case, so "denizen_phage" and "Denizen_Phage" share one entry.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Cache =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names that have already produced a warning. It only gates logging and never stops a
        /// later lookup from retrying.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static readonly string[] Infected =
        {
            "Denizen_Barnacle_Small", "Denizen_Barnacle_Harpoon", "Denizen_Phage", "Denizen_Adenocell"
        };

        internal static readonly string[] Hostility =
        {
            "Denizen_Bloodbug", "Denizen_Gasbag", "Denizen_Vernal_Gasbag", "Denizen_Sprider"
        };

        internal static GameObject Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            GameObject cached;
            // Unity's null comparison treats a destroyed cached object as null, so that name is
            // searched again and its entry overwritten.
            if (Cache.TryGetValue(name, out cached) && cached != null) return cached;

            GameObject found = FindByName(name);
            if (found != null) { Cache[name] = found; return found; }

            // HashSet.Add returns false for a name already recorded, which keeps the warning to
            // one per name.
            if (Missing.Add(name))
                WKLog.Warn("DenizenNames: missing '" + name + "'.");
            return null;
        }

        internal static List<GameObject> ResolveAll(string[] names)
        {
            var list = new List<GameObject>();
            for (int i = 0; names != null && i < names.Length; i++)
            {
                GameObject g = Resolve(names[i]);
                // Contains keeps the result free of duplicates when two names resolve to the same
                // prefab.
                if (g != null && !list.Contains(g)) list.Add(g);
            }
            return list;
        }

        private static GameObject FindByName(string name)
        {
            // Lowercased once here; Matches lowercases each candidate before comparing.
            string wanted = name.ToLowerInvariant();

            // 1) VanillaAssets denizen list.
            try
            {
                var list = VanillaAssets.Denizens();
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    GameObject go = VanillaAssets.AsGameObject(list[i]);
                    if (go != null && Matches(go.name, wanted)) return go;
                }
            }
            catch { }

            // 2) Any loaded prefab whose name matches and that holds a Denizen component.
            try
            {
                // An exception in the first search is swallowed, so the search falls through to
                // this broader scan.
                Type denizenType = AccessTools.TypeByName("Denizen");
                if (denizenType == null) return null;

                foreach (var obj in Resources.FindObjectsOfTypeAll(typeof(GameObject)))
                {
                    var go = obj as GameObject;
                    // Objects in a valid scene are live instances, so skipping them leaves only
                    // prefabs and other assets.
                    if (go == null || go.scene.IsValid()) continue;
                    if (!Matches(go.name, wanted)) continue;
                    // includeInactive true also finds a Denizen component on a disabled child.
                    if (go.GetComponentInChildren(denizenType, true) != null) return go;
                }
            }
            catch { }

            return null;
        }

        private static bool Matches(string candidate, string wanted)
        {
            if (string.IsNullOrEmpty(candidate)) return false;
            string c = candidate.ToLowerInvariant();
            // Example: wanted "phage" matches candidate "Denizen_Phage", because lowercased it
            // equals "denizen_" + wanted.
            if (c == wanted || c == "denizen_" + wanted) return true;
            // Tolerate spaces vs underscores.
            return c.Replace(" ", "_") == wanted.Replace(" ", "_");
        }
    }
}
