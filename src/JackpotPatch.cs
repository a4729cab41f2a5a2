/*
 * Hooks a postfix onto CL_Prop.Kill so that, while the evrovia_jackpot binding is active, a
 * destroyed prop whose name suggests a container has about a 5% chance to instantiate a Jack
 * prefab just above it. The prefab is searched for once, and the result, found or not, is kept for
 * the rest of the session.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // When JACKPOT is active, breaking a box-like prop has a small chance to spawn Jack.
    // The prefab is resolved once from the entity roster, the denizens or the asset service.
    internal static class JackpotPatch
    {
        private static GameObject _jackPrefab;
        private static bool _looked;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Uses Harmony's "Type:Method" string form; if no such method exists the patch is
                // skipped and the game runs unchanged.
                MethodInfo target = AccessTools.Method("CL_Prop:Kill");
                if (target == null)
                {
                    WKLog.Warn("Jackpot: CL_Prop.Kill not found.");
                    return;
                }
                MethodInfo after = typeof(JackpotPatch).GetMethod("AfterKill",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("Jackpot: patched CL_Prop.Kill.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Jackpot patch failed: " + ex.Message);
            }
        }

        private static void AfterKill(object __instance)
        {
            try
            {
                if (!BindingState.IsActive("evrovia_jackpot")) return;
                Component c = __instance as Component;
                if (c == null) return;

                // Plain substring checks on the lowercased name, so names like "Crate_Large" or
                // "briefcase" both qualify.
                string n = (c.gameObject.name ?? string.Empty).ToLowerInvariant();
                bool isBox = n.Contains("box") || n.Contains("crate") || n.Contains("chest")
                          || n.Contains("locker") || n.Contains("case");
                if (!isBox) return;
                // Random.value lies between 0 and 1, so only rolls of 0.05 or less go on, roughly
                // one qualifying kill in twenty.
                if (UnityEngine.Random.value > 0.05f) return;

                GameObject jack = FindJack();
                if (jack == null) return;
                UnityEngine.Object.Instantiate(jack, c.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                WKLog.Info("Jackpot: Jack appeared at " + c.gameObject.name + ".");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Jackpot failed: " + ex.Message);
            }
        }

        private static GameObject FindJack()
        {
            if (_looked) return _jackPrefab;
            // Set before searching so a failed search is not repeated on every kill; a null result
            // stays cached.
            _looked = true;
            // Sources are tried in order, and the first non-null prefab ends the chain.
            _jackPrefab = VanillaAssets.FindPrefab(VanillaAssets.Entities(), "jack");
            if (_jackPrefab == null) _jackPrefab = VanillaAssets.FindPrefab(VanillaAssets.Denizens(), "jack");
            if (_jackPrefab == null) _jackPrefab = AssetService.GetPrefab("Entity_Jack");
            if (_jackPrefab == null) _jackPrefab = AssetService.GetPrefab("denizen_jack");
            WKLog.Info("Jackpot: Jack prefab = " + (_jackPrefab != null ? _jackPrefab.name : "<none>"));
            return _jackPrefab;
        }
    }
}
