/*
 * The addClimb buff changes how fast the player climbs. Apply installs AfterGetClimbSpeed as a
 * Harmony postfix on ENT_Player.GetClimbSpeed, so it scales the value the game has already
 * computed. A missing method or a failed patch is only logged, and climbing then keeps the game's
 * own speed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // The patch through which the addClimb buff slows climbing.
    internal static class ClimbSpeedPatch
    {
        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method("ENT_Player:GetClimbSpeed");
                if (target == null) { WKLog.Warn("ClimbSpeed: ENT_Player.GetClimbSpeed not found."); return; }
                MethodInfo after = typeof(ClimbSpeedPatch).GetMethod("AfterGetClimbSpeed",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("ClimbSpeed: patched ENT_Player.GetClimbSpeed.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("ClimbSpeed patch failed: " + ex.Message);
            }
        }

        // addClimb is a fraction of the climbing speed (-0.25 = a quarter slower).
        private static void AfterGetClimbSpeed(GameEntity __instance, ref float __result)
        {
            try
            {
                if (__instance == null) return;
                // The factor is 1 + addClimb, floored at zero. An addClimb of -0.25 turns a speed
                // of 4 into 3, and any value at or below -1 stops climbing rather than turning it
                // negative.
                __result *= Mathf.Max(0f, 1f + __instance.GetBuff("addClimb"));
            }
            catch (Exception ex)
            {
                WKLog.Warn("ClimbSpeed failed: " + ex.Message);
            }
        }
    }
}
