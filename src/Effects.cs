using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // The run's start and end: postfixes on ENT_Player.Start and OnDestroy (patched in Plugin.cs).
    internal static class Effects
    {
        private static int _done;

        // Close Behind's remains as each level spawns, and Euclid Space's region shuffle before
        // the world is built.
        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo levelSpawn = AccessTools.Method("M_Level:OnSpawn");
                MethodInfo build = AccessTools.Method("WorldLoader:GenerateWorld");
                if (levelSpawn == null || build == null)
                {
                    WKLog.Warn("Effects: M_Level.OnSpawn or WorldLoader.GenerateWorld not found.");
                    return;
                }
                harmony.Patch(levelSpawn, postfix: new HarmonyMethod(typeof(Effects).GetMethod("SpawnRemains",
                    BindingFlags.NonPublic | BindingFlags.Static)));
                harmony.Patch(build, prefix: new HarmonyMethod(typeof(Effects).GetMethod("ShuffleRegionOrder",
                    BindingFlags.NonPublic | BindingFlags.Static)));
                WKLog.Info("Effects: patched M_Level.OnSpawn (Close Behind) and WorldLoader.GenerateWorld (Euclid Space).");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Effects patch failed: " + ex.Message);
            }
        }

        // Starting items of the active bindings; false means "not ready yet, try again".
        internal static bool GrantItemsNow(ENT_Player player)
        {
            if (player == null || ENT_Player.GetInventory() == null) return false;
            VanillaItemGrant.GrantForActive(player);
            return true;
        }

        private static void AfterPlayerStart(ENT_Player __instance)
        {
            // A run never closed by OnDestroy is ended first, so this one starts clean.
            if (RunContext.InRun) EndRun();
            // Per-run statics first: the spawners' Begin reads DenizenCatalog, Tick reads the
            // NewBindingEffects timers, and perk grants read VanillaAssets.
            Call("MassForms.ResetRun", MassForms.ResetRun);
            Call("SpawnVolume.ResetRun", SpawnVolume.ResetRun);
            Call("DenizenCatalog.Reset", DenizenCatalog.Reset);
            Call("NewBindingEffects.ResetRun", NewBindingEffects.ResetRun);
            Call("TakeASliceFoodPatch.Reset", TakeASliceFoodPatch.Reset);
            Call("VanillaAssets.ResetGrants", VanillaAssets.ResetGrants);
            RunContext.InRun = true;
            // Take Five's queue was filled before the gamemode started; the player now exists.
            Call("TakeFiveEffect.ActivateFallback", TakeFiveEffect.ActivateFallback);
            Call("BuffService.ApplyRunBuffs", () => BuffService.ApplyRunBuffs(__instance));
            // Close Behind: the run's first remains (later ones come as levels spawn).
            SpawnRemains();
            ENT_Player p = __instance;
            _done = 0;
            // OneHandEffect begins itself once InRun is set.
            if (RuntimeEffects.Instance != null) Call("RuntimeEffects.Begin", () => RuntimeEffects.Instance.Begin(p));
            if (DelusionsEffect.Instance != null) Call("DelusionsEffect.Begin", () => DelusionsEffect.Instance.Begin(p));
            if (MyopiaTeleportEffect.Instance != null) Call("MyopiaTeleportEffect.Begin", () => MyopiaTeleportEffect.Instance.Begin(p));
            if (EchoInvisibilityEffect.Instance != null) Call("EchoInvisibilityEffect.Begin", () => EchoInvisibilityEffect.Instance.Begin(p));
            if (FaceSpawner.Instance != null) Call("FaceSpawner.Begin", () => FaceSpawner.Instance.Begin(p));
            if (SpookySpawner.Instance != null) Call("SpookySpawner.Begin", () => SpookySpawner.Instance.Begin(p));
            if (HostilitySpawner.Instance != null) Call("HostilitySpawner.Begin", () => HostilitySpawner.Instance.Begin(p));
            if (ItemGrantRetry.Instance != null) Call("ItemGrantRetry.Begin", () => ItemGrantRetry.Instance.Begin(p));
            if (ItemGrantRunner.Instance != null) Call("ItemGrantRunner.Begin", () => ItemGrantRunner.Instance.Begin(p));
            if (MutatedGenesEffect.Instance != null) Call("MutatedGenesEffect.Begin", () => MutatedGenesEffect.Instance.Begin(p));
            if (NerotmesisEffect.Instance != null) Call("NerotmesisEffect.Begin", () => NerotmesisEffect.Instance.Begin(p));
            if (VioletOrb.Instance != null) Call("VioletOrb.Begin", () => VioletOrb.Instance.Begin(p));
            if (WheelEffect.Instance != null) Call("WheelEffect.Begin", () => WheelEffect.Instance.Begin(p));
            WKLog.Info("Run start: " + _done + " component(s) begun; active: " + BindingState.Describe() + ".");
        }

        private static void AfterPlayerDestroy()
        {
            EndRun();
        }

        private static void EndRun()
        {
            _done = 0;
            if (RuntimeEffects.Instance != null) Call("RuntimeEffects.End", RuntimeEffects.Instance.End);
            if (DelusionsEffect.Instance != null) Call("DelusionsEffect.End", DelusionsEffect.Instance.End);
            if (MyopiaTeleportEffect.Instance != null) Call("MyopiaTeleportEffect.End", MyopiaTeleportEffect.Instance.End);
            if (EchoInvisibilityEffect.Instance != null) Call("EchoInvisibilityEffect.End", EchoInvisibilityEffect.Instance.End);
            if (FaceSpawner.Instance != null) Call("FaceSpawner.End", FaceSpawner.Instance.End);
            if (SpookySpawner.Instance != null) Call("SpookySpawner.End", SpookySpawner.Instance.End);
            if (HostilitySpawner.Instance != null) Call("HostilitySpawner.End", HostilitySpawner.Instance.End);
            if (ItemGrantRetry.Instance != null) Call("ItemGrantRetry.End", ItemGrantRetry.Instance.End);
            if (ItemGrantRunner.Instance != null) Call("ItemGrantRunner.End", ItemGrantRunner.Instance.End);
            if (MutatedGenesEffect.Instance != null) Call("MutatedGenesEffect.End", MutatedGenesEffect.Instance.End);
            if (NerotmesisEffect.Instance != null) Call("NerotmesisEffect.End", NerotmesisEffect.Instance.End);
            if (VioletOrb.Instance != null) Call("VioletOrb.End", VioletOrb.Instance.End);
            if (WheelEffect.Instance != null) Call("WheelEffect.End", WheelEffect.Instance.End);
            if (DarknessEffect.Instance != null) Call("DarknessEffect.End", DarknessEffect.Instance.End);
            if (OneHandEffect.Instance != null) Call("OneHandEffect.End", OneHandEffect.Instance.End);
            if (RunTimers.Instance != null) Call("RunTimers.End", RunTimers.Instance.End);
            int ended = _done;
            // After the components: End undoes the item swaps, ResetRun then clears Delusions'
            // forced flag, which the StartFreshGamemode prefix sets before the player starts.
            Call("TakeFiveEffect.Restore", TakeFiveEffect.Restore);
            Call("DelusionsEffect.ResetRun", DelusionsEffect.ResetRun);
            Time.timeScale = 1f;
            RunContext.InRun = false;
            WKLog.Info("Run end: " + ended + " component(s) ended.");
        }

        // Close Behind: a remains denizen lies 4 m behind the player, at the run's start and (a
        // postfix on M_Level.OnSpawn, patched in Apply) as each level spawns.
        private static void SpawnRemains()
        {
            try
            {
                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null || !BindingState.IsActive("evrovia_close_behind")) return;
                System.Collections.Generic.List<GameObject> pool = DenizenCatalog.Get(DenizenCatalog.Remains);
                if (pool.Count == 0) { WKLog.Warn("Close Behind: no remains in the denizen database."); return; }
                Vector3 back = -player.transform.forward;
                back.y = 0f;
                if (back.sqrMagnitude < 0.01f) back = -Vector3.forward;
                Vector3 at = player.transform.position + back.normalized * 4f;
                RaycastHit hit;
                // Dropped onto the ground below that spot when there is one.
                if (Physics.Raycast(at + Vector3.up, Vector3.down, out hit, 10f, ~0, QueryTriggerInteraction.Ignore)) at = hit.point;
                GameObject prefab = pool[UnityEngine.Random.Range(0, pool.Count)];
                ModSpawnRegistry.Register(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity));
                WKLog.Info("Close Behind: " + prefab.name + " lies 4m behind the player, at " + at.ToString("0.0") + ".");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Close Behind failed: " + ex.Message);
            }
        }

        // Euclid Space: a prefix on WorldLoader.GenerateWorld (patched in Apply), so the
        // loader's regions are shuffled before the world is built from them.
        private static void ShuffleRegionOrder(object __instance)
        {
            try
            {
                if (__instance == null || !BindingState.IsActive("evrovia_euclid_space")) return;
                FieldInfo field = __instance.GetType().GetField("regions",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                System.Collections.IList regions = field == null ? null : field.GetValue(__instance) as System.Collections.IList;
                if (regions == null || regions.Count < 2) return;
                string[] names = new string[regions.Count];
                for (int i = regions.Count - 1; i >= 0; i--)
                {
                    // Fisher-Yates: slot i takes one of the regions not yet placed.
                    int j = UnityEngine.Random.Range(0, i + 1);
                    object swap = regions[i];
                    regions[i] = regions[j];
                    regions[j] = swap;
                    UnityEngine.Object region = regions[i] as UnityEngine.Object;
                    names[i] = region == null ? "?" : region.name;
                }
                WKLog.Info("Euclid Space: region order " + string.Join(", ", names) + ".");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Euclid Space failed: " + ex.Message);
            }
        }

        // Runs one step; a failure is logged and the next step still runs.
        private static void Call(string what, Action action)
        {
            try
            {
                action();
                _done++;
            }
            catch (Exception ex)
            {
                WKLog.Warn("Run: " + what + " failed: " + ex.Message);
            }
        }
    }
}
