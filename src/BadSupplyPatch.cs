/*
 * While the Bad Supply binding is active, food and buff items are marked spoiled as they start in
 * the world, and using a marked one slows the player. Apply installs AfterFound as a postfix on
 * Item_Object.Start and AfterUse on the Use of HandItem_Food and HandItem_Buff. The two postfixes
 * share only the "spoiled" string that AfterFound writes into the item's data under Id. A target
 * that cannot be found is logged and skipped without stopping the others, but an exception ends
 * the remaining patching.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Bad Supply: food and medicine found in the world are spoiled (marked in the item's data as
    // it appears); using a spoiled one makes the player sick: 20% slower for 30 s.
    internal static class BadSupplyPatch
    {
        /// <summary>
        /// Serves both as the binding id checked in BindingState and as the data key the spoiled
        /// mark is stored under.
        /// </summary>
        private const string Id = "evrovia_bad_supply";

        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo found = AccessTools.Method("Item_Object:Start");
                // Both postfixes are private static, so the lookup needs the NonPublic and Static
                // flags or it returns null.
                MethodInfo spoil = typeof(BadSupplyPatch).GetMethod("AfterFound", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo sick = typeof(BadSupplyPatch).GetMethod("AfterUse", BindingFlags.Static | BindingFlags.NonPublic);
                if (found == null) WKLog.Warn("Bad Supply: Item_Object.Start not found.");
                else harmony.Patch(found, postfix: new HarmonyMethod(spoil));
                string[] uses = { "HandItem_Food:Use", "HandItem_Buff:Use" };
                for (int i = 0; i < uses.Length; i++)
                {
                    MethodInfo use = AccessTools.Method(uses[i]);
                    if (use == null) WKLog.Warn("Bad Supply: " + uses[i] + " not found.");
                    else harmony.Patch(use, postfix: new HarmonyMethod(sick));
                }
                WKLog.Info("Bad Supply: patched Item_Object.Start and the food and buff uses.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Bad Supply patch failed: " + ex.Message);
            }
        }

        private static void AfterFound(Item_Object __instance)
        {
            try
            {
                // The binding is checked again at use, so an item marked while it was active does
                // nothing once it is off.
                if (!BindingState.IsActive(Id) || __instance == null || __instance.itemData == null) return;
                HandItem hand = __instance.itemData.handItemAsset;
                // Only items whose hand asset is a food or a buff item are marked; tools and
                // weapons are left alone.
                if (!(hand is HandItem_Food) && !(hand is HandItem_Buff)) return;
                __instance.itemData.SetFirstDataStringsofType(Id, "spoiled");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Bad Supply failed: " + ex.Message);
            }
        }

        private static void AfterUse(HandItem __instance)
        {
            try
            {
                if (!BindingState.IsActive(Id) || __instance == null || __instance.item == null) return;
                // Only data that reads exactly "spoiled" makes the player sick.
                if (__instance.item.GetFirstDataStringByType(Id, false) != "spoiled") return;
                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null) return;
                // An addSpeed of -0.2 for 30 s is the 20% slowdown; the same Id names the buff.
                BuffService.Apply(player, Id, new[] { "addSpeed" }, new[] { -0.2f }, 30f);
                SpecAudit.LogEffect(Id);
                WKLog.Info("Bad Supply: the " + __instance.item.itemName + " was spoiled; sick for 30 s.");
            }
            catch (Exception ex)
            {
                // Caught here so a failure in the postfix is only logged and does not surface from
                // the game's own Use.
                WKLog.Warn("Bad Supply failed: " + ex.Message);
            }
        }
    }
}
