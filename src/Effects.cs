using System;
using UnityEngine;

namespace BrisaVio
{
    // The run's start and end: postfixes on ENT_Player.Start and OnDestroy (patched in Plugin.cs).
    internal static class Effects
    {
        private static int _done;

        // Starting items come with the item grant; false means "not ready yet, try again".
        internal static bool GrantItemsNow(ENT_Player player)
        {
            return false;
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
            if (OneHandEffect.Instance != null) Call("OneHandEffect.End", OneHandEffect.Instance.End);
            int ended = _done;
            // After the components: End undoes the item swaps, ResetRun then clears Delusions'
            // forced flag, which the StartFreshGamemode prefix sets before the player starts.
            Call("TakeFiveEffect.Restore", TakeFiveEffect.Restore);
            Call("DelusionsEffect.ResetRun", DelusionsEffect.ResetRun);
            Time.timeScale = 1f;
            RunContext.InRun = false;
            WKLog.Info("Run end: " + ended + " component(s) ended.");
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
