/*
 * Counts food uses through a Harmony postfix on HandItem_Food.Use and, while evrovia_take_a_slice
 * is active, gives entities with mass-like names a speed buff that grows with the count.
 * TickBreakroom detects the move into a breakroom, removes the buff from MassForms instances and
 * zeroes the count, while Reset clears both fields for a new run. The two static fields are the
 * only state and are shared by all three paths.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Take A Slice: mass gets faster each food eaten, stacking until the next
    // breakroom.
    internal static class TakeASliceFoodPatch
    {
        /// <summary>
        /// Food uses counted while the binding was active since the last breakroom entry or Reset.
        /// </summary>
        private static int _foodEaten;
        /// <summary>
        /// Last seen breakroom state, so the clearing runs only on the transition into a breakroom.
        /// </summary>
        private static bool _wasInBreakroom;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // If the target is missing, the patch is skipped with a warning and food uses are
                // never counted.
                System.Reflection.MethodInfo target = AccessTools.Method("HandItem_Food:Use");
                if (target == null) { WKLog.Warn("TakeASlice: HandItem_Food.Use not found."); return; }
                System.Reflection.MethodInfo after = typeof(TakeASliceFoodPatch).GetMethod("AfterUse",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("TakeASlice: patched HandItem_Food.Use.");
            }
            catch (Exception ex) { WKLog.Warn("TakeASlice patch failed: " + ex.Message); }
        }

        internal static void Reset()
        {
            _foodEaten = 0;
            _wasInBreakroom = false;
        }

        // On entering a breakroom the mass speed stack is cleared.
        internal static void TickBreakroom()
        {
            // While the binding is inactive, the stored state is not updated, so turning it on
            // inside a breakroom after Reset counts as an entry on the next call.
            if (!BindingState.IsActive("evrovia_take_a_slice")) return;
            bool inBreakroom = MassForms.InBreakroom();
            if (inBreakroom == _wasInBreakroom) return;
            _wasInBreakroom = inBreakroom;
            // Leaving a breakroom only records the new state; clearing happens on entry.
            if (!inBreakroom) return;

            int cleared = 0;
            foreach (Component c in MassForms.Instances())
            {
                GameEntity entity = c as GameEntity;
                if (entity == null) continue;
                BuffService.Remove(entity, "evrovia_take_a_slice_food");
                // Counts every GameEntity visited, whether or not it carried the buff.
                cleared++;
            }
            _foodEaten = 0;
            WKLog.Info("Take A Slice: breakroom entered, mass speed reset on " + cleared + " form(s).");
        }

        // Every food use while the binding is active raises the stack.
        private static void AfterUse(object __instance)
        {
            // The catch keeps any failure here from escaping the patched Use call.
            try
            {
                if (!BindingState.IsActive("evrovia_take_a_slice")) return;
                _foodEaten++;
                // The value is the running total, not the step: the third food gives 0.01 * 3 =
                // 0.03, applied under the same buff id each time.
                float mult = 0.01f * _foodEaten;

                // Mass entities are recognised by their object name.
                int buffed = 0;
                // FindObjectsOfTypeAll also returns inactive objects, and prefabs, which are in no scene.
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(GameEntity)))
                {
                    GameEntity e = o as GameEntity;
                    // Objects outside any valid scene, which covers prefab assets, are skipped.
                    if (e == null || !e.gameObject.scene.IsValid()) continue;
                    string n = e.gameObject.name.ToLowerInvariant();
                    // Names are lower-cased first, so matching ignores case; a name containing any
                    // of these four words is buffed, with a duration of 99999.
                    if (n.Contains("mass") || n.Contains("deathfloor") || n.Contains("face") || n.Contains("hunter"))
                    { BuffService.Apply(e, "evrovia_take_a_slice_food", new[] { "massSpeedMult" }, new[] { mult }, 99999f); buffed++; }
                }
                WKLog.Info("Take A Slice: food #" + _foodEaten + ", massSpeedMult +" + mult + " on " + buffed + " mass entity(ies).");
            }
            catch (Exception ex) { WKLog.Warn("TakeASlice failed: " + ex.Message); }
        }
    }
}
