/*
 * Darkness dims each level light to a quarter of its intensity. A postfix on M_Level.OnSpawn dims
 * a level's lights as it spawns, and DarknessEffect calls Dim again each second to catch lights
 * that were raised later. Original is shared by both callers and maps each dimmed Light to its
 * intensity just before its last dimming. Forget empties it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Darkness: dims the levels' lights as they spawn.
    internal static class DarknessPatches
    {
        internal const float Factor = 0.25f;

        // Each dimmed light and its intensity before dimming.
        private static readonly Dictionary<Light, float> Original = new Dictionary<Light, float>();

        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method("M_Level:OnSpawn");
                if (target == null) { WKLog.Warn("Darkness: M_Level.OnSpawn not found."); return; }
                MethodInfo after = typeof(DarknessPatches).GetMethod("AfterSpawn", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("Darkness: patched M_Level.OnSpawn.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Darkness patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The instance is taken as object and cast, so an instance that is not a Component simply
        /// returns.
        /// </summary>
        private static void AfterSpawn(object __instance)
        {
            try
            {
                Component level = __instance as Component;
                if (level == null || !BindingState.IsActive("evrovia_darkness")) return;
                int dimmed = Dim(level.gameObject);
                if (dimmed > 0) WKLog.Info("Darkness: dimmed " + dimmed + " light(s) in " + level.name + ".");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Darkness failed: " + ex.Message);
            }
        }

        // Dims the lights under root that are not dimmed yet, or that were turned up again since.
        internal static int Dim(GameObject root)
        {
            int count = 0;
            // Passing true includes lights on inactive children too.
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                float before;
                // Example: a light at 8 is stored as 8 and set to 2. On the next pass 2 <= 8 ×
                // 0.25 + 0.001, so it is skipped. If the game sets it to 6, that is above 2.001,
                // so 6 is stored and the light drops to 1.5.
                if (Original.TryGetValue(light, out before) && light.intensity <= before * Factor + 0.001f) continue;
                Original[light] = light.intensity;
                light.intensity *= Factor;
                count++;
            }
            if (count > 0) SpecAudit.LogEffect("evrovia_darkness");
            return count;
        }

        internal static void Forget()
        {
            // Only the record is cleared; lights keep whatever intensity they have.
            Original.Clear();
        }
    }
}
