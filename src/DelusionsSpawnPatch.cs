/*
 * Hooks the game's item, hand and level methods through Harmony so that, while the Delusions
 * effect is active, items get a random look at spawn, on pickup, inventory, placement and drop,
 * and when held. Apply registers the hooks. The spawn and lifecycle postfixes share Done and
 * NextTry, keyed by Unity instance ID, so a lifecycle event re-rolls an object and marks it done,
 * and Start skips objects that are already done. The hand sprite hooks keep one random replacement
 * per sprite key in HandChoice and pick again when the cached pick is missing or matches the
 * sprite shown. A fresh-run prefix turns the effect on from save selections before the UI reads
 * item data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    /// <summary>
    /// Randomizes Delusions items both at spawn (vanilla preview items) and on
    /// pickup (real held item) - whatever the order the game fires things.
    /// </summary>
    internal static class DelusionsSpawnPatch
    {
        /// <summary>
        /// Unity instance IDs of Item_Object objects already randomized. AfterStart adds to this
        /// set and skips an object when the add fails; a lifecycle re-roll removes the ID and adds
        /// it back on success.
        /// </summary>
        private static readonly HashSet<int> Done = new HashSet<int>();
        /// <summary>
        /// Sprite keys whose hand sprite swap has already been logged, so each key is logged once;
        /// ResetItemHooks keeps this set.
        /// </summary>
        private static readonly HashSet<string> LoggedHand = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replacement sprite chosen per sprite key, compared without case. Both hand hooks share
        /// it, so the same held sprite keeps the same replacement until the entry is dropped for
        /// being null, destroyed or equal to the sprite already shown.
        /// </summary>
        private static readonly Dictionary<string, Sprite> HandChoice = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-object attempt counts, keyed like Done; a lifecycle re-roll removes the entry so the
        /// count starts again.
        /// </summary>
        private static readonly Dictionary<int, int> Attempts = new Dictionary<int, int>();
        /// <summary>
        /// Unscaled time before which an object ID may not be re-rolled again. Unscaled time keeps
        /// counting while the game's time scale is zero, so the throttle also expires during a
        /// pause.
        /// </summary>
        private static readonly Dictionary<int, float> NextTry = new Dictionary<int, float>();
        /// <summary>
        /// Same throttle as NextTry, but per Hand instance and with a 0.4 s window, keyed by
        /// identity hash.
        /// </summary>
        private static readonly Dictionary<int, float> NextSpriteSwap = new Dictionary<int, float>();
        /// <summary>
        /// Item keys already logged by AfterItemDataProbe, so each key is probed once.
        /// </summary>
        private static readonly HashSet<string> Probed = new HashSet<string>();
        private static readonly HashSet<string> LoggedHandSwap = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Hand assets keyed by the identity hash of an Item; a lifecycle re-roll drops the entry
        /// for the object's item data.
        /// </summary>
        private static readonly Dictionary<int, HandItem> HandDonors = new Dictionary<int, HandItem>();
        /// <summary>
        /// Item keys whose InitializeInHand hand asset has already been logged.
        /// </summary>
        private static readonly HashSet<string> LoggedHandFinal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Clears only per-instance state. The log-once sets and NextSpriteSwap survive, so a sprite
        /// throttled just before a reset stays throttled for up to 0.4 s.
        /// </summary>
        internal static void ResetItemHooks()
        {
            Done.Clear();
            Attempts.Clear();
            NextTry.Clear();
            // Dropping HandChoice makes the next hand redraw pick a fresh replacement for every
            // sprite key.
            HandChoice.Clear();
            HandDonors.Clear();
        }

        /// <summary>
        /// Returns the cached replacement for a sprite key, or picks and caches a new one. The null
        /// check on the cached value also catches a destroyed Unity sprite, because Unity's
        /// equality treats it as null. A null pick is not cached, so the next call tries again.
        /// </summary>
        private static Sprite HandSpriteFor(string key)
        {
            Sprite existing;
            if (HandChoice.TryGetValue(key, out existing) && existing != null) return existing;
            Sprite chosen = DelusionsEffect.RandomSpriteFor(key);
            if (chosen != null) HandChoice[key] = chosen;
            return chosen;
        }

        /// <summary>
        /// Registers the hooks. The first lookup is required: without Item_Object.Start nothing
        /// else is patched. Each later hook is skipped when its target is missing. One try covers
        /// the whole sequence, so an exception from a direct Patch call here stops the hooks after
        /// it, while the Patch helpers catch their own failures and let the rest continue.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                // The level spawns its items through Item_Object.Start.
                MethodInfo start = AccessTools.Method("Item_Object:Start");
                if (start == null)
                {
                    WKLog.Warn("Delusions: Item_Object.Start not found.");
                    return;
                }
                // Each postfix is a private static method of this class found by its name string,
                // so the string must match the method name exactly.
                MethodInfo after = typeof(DelusionsSpawnPatch).GetMethod("AfterStart",
                    BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(start, postfix: new HarmonyMethod(after));
                WKLog.Info("Delusions: patched Item_Object.Start.");

                // Level load - request a randomize pass.
                MethodInfo levelSpawn = AccessTools.Method("M_Level:OnSpawn");
                if (levelSpawn != null)
                {
                    MethodInfo levelAfter = typeof(DelusionsSpawnPatch).GetMethod("AfterLevelSpawn",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    harmony.Patch(levelSpawn, postfix: new HarmonyMethod(levelAfter));
                    WKLog.Info("Delusions: patched M_Level.OnSpawn.");
                }

                // A held item gets its look from the hand item's sprite.
                MethodInfo handInit = AccessTools.Method("HandItem:Initialize");
                if (handInit != null)
                {
                    MethodInfo handAfter = typeof(DelusionsSpawnPatch).GetMethod("AfterHandInitialize",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    harmony.Patch(handInit, postfix: new HarmonyMethod(handAfter));
                    WKLog.Info("Delusions: patched HandItem.Initialize.");
                }

                // Re-randomize an item on pickup, inventory, placement and drop.
                PatchItemLifecycle(harmony, "OnPickup");
                PatchItemLifecycle(harmony, "OnPlaceInInventory");
                PatchItemLifecycle(harmony, "OnPlaceInWorld");
                PatchItemLifecycle(harmony, "OnDrop");
                // When both find it, this probe and PatchHandAssetSwap each add a postfix to
                // Item.InitializeInHand, which then has two postfixes and one prefix.
                PatchItemDataProbe(harmony, "InitializeInHand");
                PatchItemDataProbe(harmony, "CreateDropObject");
                PatchHandAssetSwap(harmony);

                // The hand renderer redraws its sprite for some animations -
                // hold the random look on it for a while after each redraw.
                MethodInfo setSprite = AccessTools.Method("Hand:SetSprite");
                if (setSprite != null)
                {
                    MethodInfo spriteAfter = typeof(DelusionsSpawnPatch).GetMethod("AfterSetSprite",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    harmony.Patch(setSprite, postfix: new HarmonyMethod(spriteAfter));
                    WKLog.Info("Delusions: patched Hand.SetSprite.");
                }

                // Items World fields come from a global data list at spawn
                // time - randomize them before the run's UI walks the items.
                MethodInfo fresh = AccessTools.Method("M_Gamemode:StartFreshGamemode");
                if (fresh != null)
                {
                    MethodInfo freshBefore = typeof(DelusionsSpawnPatch).GetMethod("BeforeStartFresh",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    // This one is a prefix, so the item data is changed before StartFreshGamemode
                    // itself runs.
                    harmony.Patch(fresh, prefix: new HarmonyMethod(freshBefore));
                    WKLog.Info("Delusions: patched M_Gamemode.StartFreshGamemode (preload).");
                }

                // The held item's sprite is swapped right after the player's
                // hand animation update, in case the game redraws it within
                // the same frame.
                MethodInfo handAnim = AccessTools.Method("ENT_Player:HandAnimation");
                if (handAnim != null)
                {
                    MethodInfo handAnimAfter = typeof(DelusionsSpawnPatch).GetMethod("AfterHandAnimation",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    harmony.Patch(handAnim, postfix: new HarmonyMethod(handAnimAfter));
                    WKLog.Info("Delusions: patched ENT_Player.HandAnimation.");
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions spawn patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds AfterItemLifecycle as a postfix on the named Item_Object method. A missing method
        /// is skipped without a log. Failures are caught here, so one bad target leaves the other
        /// lifecycle hooks in place.
        /// </summary>
        private static void PatchItemLifecycle(Harmony harmony, string methodName)
        {
            try
            {
                MethodInfo target = AccessTools.Method("Item_Object:" + methodName);
                if (target == null) return;
                MethodInfo after = typeof(DelusionsSpawnPatch).GetMethod("AfterItemLifecycle",
                    BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("Delusions: patched Item_Object." + methodName + ".");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions: Item_Object." + methodName + " patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds AfterItemDataProbe as a postfix on the named Item method, and warns when that
        /// method is missing.
        /// </summary>
        private static void PatchItemDataProbe(Harmony harmony, string methodName)
        {
            try
            {
                MethodInfo target = AccessTools.Method("Item:" + methodName);
                if (target == null)
                {
                    WKLog.Warn("Delusions: Item." + methodName + " not found.");
                    return;
                }
                MethodInfo after = typeof(DelusionsSpawnPatch).GetMethod("AfterItemDataProbe",
                    BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("Delusions: patched Item." + methodName + " (probe).");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions: Item." + methodName + " probe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A random hand asset for the item, cached per item instance.
        /// </summary>
        private static HandItem DonorFor(Item item)
        {
            int id = RuntimeHelpers.GetHashCode(item);
            HandItem existing;
            if (HandDonors.TryGetValue(id, out existing) && existing != null) return existing;
            HandItem donor = DelusionsEffect.RandomHandAssetFor(item);
            if (donor != null) HandDonors[id] = donor;
            return donor;
        }

        /// <summary>
        /// Applies the artifact's item data swap to the item.
        /// </summary>
        private static void ApplyArtifactState(Item item)
        {
            // Returns for a null item and whenever the effect is not active for hooks, so callers
            // may pass the result of an unchecked cast.
            if (item == null || !DelusionsEffect.ActiveForHooks) return;
            DelusionsArtifactState.Apply(item);
        }

        /// <summary>
        /// Postfix on Item.Initialize: applies the artifact data swap to each initialized item.
        /// </summary>
        private static void AfterItemInitialize(object __instance)
        {
            try { ApplyArtifactState(__instance as Item); }
            catch (Exception ex) { WKLog.Warn("Delusions hand post-initialize failed: " + ex.Message); }
        }

        /// <summary>
        /// Postfix on Item.InitializeInHand. It runs after the prefix has randomized the item,
        /// reads the handItemAsset field by reflection and logs the hand asset the game used, once
        /// per item key.
        /// </summary>
        private static void AfterInitializeInHand(object __instance)
        {
            try
            {
                Item item = __instance as Item;
                if (item == null || !DelusionsEffect.ActiveForHooks) return;
                // The key comes from prefabName, or from itemName when prefabName is empty.
                string key = DelusionsEffect.Key(string.IsNullOrEmpty(item.prefabName) ? item.itemName : item.prefabName);
                // LoggedHandFinal.Add returns false for a key already seen, which ends the method
                // before any reflection work.
                if (string.IsNullOrEmpty(key) || !LoggedHandFinal.Add(key)) return;
                const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic
                                           | BindingFlags.Instance;
                FieldInfo handField = typeof(Item).GetField("handItemAsset", Flags);
                HandItem hand = handField == null ? null : handField.GetValue(item) as HandItem;
                WKLog.Info("Delusions hand: InitializeInHand used '" + (hand == null ? "<null>" : hand.name)
                           + "' for '" + key + "'.");
            }
            catch { }
        }

        /// <summary>
        /// Wraps Item.InitializeInHand with a randomizing prefix and a logging postfix, then adds a
        /// postfix to Item.Initialize. If InitializeInHand is missing, the method returns early and
        /// the Item.Initialize hook is not added either.
        /// </summary>
        private static void PatchHandAssetSwap(Harmony harmony)
        {
            try
            {
                // The game builds the in-hand display from item.handItemAsset
                // when the item is picked up. Randomize the item just before
                // that, so the hand animation uses the randomized item's own
                // hand sprites.
                MethodInfo init = AccessTools.Method("Item:InitializeInHand");
                if (init == null)
                {
                    WKLog.Warn("Delusions: Item.InitializeInHand not found (hand swap).");
                    return;
                }
                MethodInfo before = typeof(DelusionsSpawnPatch).GetMethod("BeforeInitializeInHand",
                    BindingFlags.NonPublic | BindingFlags.Static);
                MethodInfo after = typeof(DelusionsSpawnPatch).GetMethod("AfterInitializeInHand",
                    BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(init, prefix: new HarmonyMethod(before), postfix: new HarmonyMethod(after));
                WKLog.Info("Delusions: patched Item.InitializeInHand (hand animation swap).");

                MethodInfo initialize = AccessTools.Method("Item:Initialize");
                if (initialize != null)
                {
                    MethodInfo initAfter = typeof(DelusionsSpawnPatch).GetMethod("AfterItemInitialize",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    harmony.Patch(initialize, postfix: new HarmonyMethod(initAfter));
                    WKLog.Info("Delusions: patched Item.Initialize (hand donor).");
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions: hand swap patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix on Item.InitializeInHand, so the item is changed before the game reads its hand
        /// asset.
        /// </summary>
        private static void BeforeInitializeInHand(object __instance)
        {
            try
            {
                Item item = __instance as Item;
                // The held look is randomized first, then the artifact data swap is applied.
                // ApplyArtifactState runs even when the check on this line fails, because it repeats
                // that check itself.
                if (item != null && DelusionsEffect.ActiveForHooks) DelusionsEffect.RandomizeHeld(item);
                ApplyArtifactState(item); // covers an item the spawn hook missed
            }
            catch (Exception ex) { WKLog.Warn("Delusions hand swap failed: " + ex.Message); }
        }

        /// <summary>
        /// Logs the item's asset and hand asset once per item key.
        /// </summary>
        private static void AfterItemDataProbe(object __instance)
        {
            try
            {
                Item item = __instance as Item;
                if (item == null || !DelusionsEffect.ActiveForHooks) return;
                string key = DelusionsEffect.Key(string.IsNullOrEmpty(item.prefabName) ? item.itemName : item.prefabName);
                // Probed.Add fails for a key already logged, so each item key is probed once;
                // ResetItemHooks leaves Probed alone.
                if (string.IsNullOrEmpty(key) || !Probed.Add(key)) return;
                const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                // Both fields are read by reflection; a missing field, or a value that is not a
                // Unity object, is logged as <null>.
                FieldInfo assetField = typeof(Item).GetField("itemAsset", Flags);
                FieldInfo handField = typeof(Item).GetField("handItemAsset", Flags);
                UnityEngine.Object asset = assetField == null ? null : assetField.GetValue(item) as UnityEngine.Object;
                UnityEngine.Object hand = handField == null ? null : handField.GetValue(item) as UnityEngine.Object;
                WKLog.Info("Delusions: probe " + key + " asset=" + (asset == null ? "<null>" : asset.name)
                           + " hand=" + (hand == null ? "<null>" : hand.name) + ".");
            }
            catch { }
        }

        /// <summary>
        /// Postfix shared by OnPickup, OnPlaceInInventory, OnPlaceInWorld and OnDrop. Objects the
        /// effect does not affect are left alone.
        /// </summary>
        private static void AfterItemLifecycle(object __instance)
        {
            try
            {
                Item_Object obj = __instance as Item_Object;
                if (obj == null || !DelusionsEffect.ActiveForHooks || !DelusionsEffect.IsAffected(obj.itemData)) return;
                int id = obj.GetInstanceID();
                float until;
                // Shared one-second throttle. Example: a pickup at t=10.0 sets NextTry to 11.0, so
                // an OnPlaceInInventory at t=10.2 for the same object does nothing and one pickup
                // yields one re-roll.
                if (NextTry.TryGetValue(id, out until) && UnityEngine.Time.unscaledTime < until) return;
                NextTry[id] = UnityEngine.Time.unscaledTime + 1f;
                // Clearing the object's Done, Attempts and hand-donor entries makes this re-roll
                // start from a clean state.
                Done.Remove(id);
                Attempts.Remove(id);
                if (obj.itemData != null) HandDonors.Remove(RuntimeHelpers.GetHashCode(obj.itemData));
                // RandomizePickup is tried first, and the object is marked done only when it
                // reports success. Otherwise RandomizeInstance runs as a fallback and the object
                // stays unmarked.
                if (DelusionsEffect.RandomizePickup(obj)) Done.Add(id);
                else DelusionsEffect.RandomizeInstance(obj);
            }
            catch (Exception ex) { WKLog.Warn("Delusions lifecycle failed: " + ex.Message); }
        }

        private static void BeforeItemUpdate(object __instance)
        {
            try
            {
                Item_Object obj = __instance as Item_Object;
                if (obj == null || !DelusionsEffect.ActiveForHooks || !DelusionsEffect.IsAffected(obj.itemData)) return;
                int id = obj.GetInstanceID();
                if (Done.Contains(id)) return;
                float until;
                if (NextTry.TryGetValue(id, out until) && UnityEngine.Time.unscaledTime < until) return;
                NextTry[id] = UnityEngine.Time.unscaledTime + 1f;
                if (!Attempts.ContainsKey(id))
                {
                    Attempts[id] = 0;
                    WKLog.Info("Delusions: update hook " + obj.name + " (data="
                               + (obj.itemData == null ? "?" : obj.itemData.prefabName) + ").");
                }
                Attempts[id] = Attempts[id] + 1;
                if (DelusionsEffect.RandomizeInstance(obj) || Attempts[id] >= 8) Done.Add(id);
            }
            catch (Exception ex) { WKLog.Warn("Delusions update hook failed: " + ex.Message); }
        }

        /// <summary>
        /// Postfix on M_Level.OnSpawn: asks DelusionsEffect for a randomize pass on every level
        /// spawn, and swallows any error.
        /// </summary>
        private static void AfterLevelSpawn(object __instance)
        {
            try
            {
                DelusionsEffect.RequestPass();
                if (__instance != null)
                {
                    FieldInfo levelNameField = __instance.GetType().GetField("levelName",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (levelNameField != null) levelNameField.GetValue(__instance);
                }
            }
            catch { }
        }

        /// <summary>
        /// Time of the next allowed hand pass. It is a single value shared by every ENT_Player
        /// instance.
        /// </summary>
        private static float _nextHandPass;

        /// <summary>
        /// Postfix on ENT_Player.HandAnimation, run at most once per 0.4 s of unscaled time. It
        /// reads the player's hands array, and each hand's handSprite renderer, by reflection, then
        /// puts the cached replacement for each sprite's key on the renderer.
        /// </summary>
        private static void AfterHandAnimation(object __instance)
        {
            try
            {
                if (__instance == null || !DelusionsEffect.ActiveForHooks) return;
                if (UnityEngine.Time.unscaledTime < _nextHandPass) return;
                _nextHandPass = UnityEngine.Time.unscaledTime + 0.4f;

                FieldInfo handsField = __instance.GetType().GetField("hands",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Array hands = handsField == null ? null : handsField.GetValue(__instance) as Array;
                if (hands == null) return;

                // Hands with no renderer, no sprite or an empty key are skipped.
                for (int i = 0; i < hands.Length; i++)
                {
                    object hand = hands.GetValue(i);
                    if (hand == null) continue;
                    FieldInfo spriteField = hand.GetType().GetField("handSprite",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    SpriteRenderer renderer = spriteField == null ? null : spriteField.GetValue(hand) as SpriteRenderer;
                    if (renderer == null || renderer.sprite == null) continue;
                    string key = DelusionsEffect.Key(renderer.sprite.name);
                    if (string.IsNullOrEmpty(key)) continue; // hands / empty
                    // Up to three picks. A pick that is null or equal to the sprite shown is
                    // removed from HandChoice, so the next HandSpriteFor call chooses afresh.
                    // Example: if picks one and two return the shown sprite and pick three returns
                    // another, the third is applied and stays cached; if all three fail, the
                    // sprite is left as it is and no choice stays cached.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        Sprite replacement = HandSpriteFor(key);
                        if (replacement != null && replacement != renderer.sprite)
                        {
                            renderer.sprite = replacement;
                            // Logged once per key for the whole session.
                            if (!LoggedHand.Contains(key))
                            {
                                LoggedHand.Add(key);
                                WKLog.Info("Delusions: hand sprite '" + key + "' -> '" + replacement.name + "'.");
                            }
                            break;
                        }
                        HandChoice.Remove(key);
                    }
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions hand animation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix on M_Gamemode.StartFreshGamemode. It preloads every group, then reads the run's
        /// selections from the save. Any selection whose name contains "delusions", in any case,
        /// forces the effect on and swaps the item data; with no selections, only the preload runs.
        /// </summary>
        private static void BeforeStartFresh(object __instance)
        {
            try
            {
                DelusionsEffect.PreloadAllGroups();

                HashSet<string> selections = VanillaItemGrant.ReadSelectedFromSave(__instance);
                bool found = false;
                if (selections != null)
                {
                    foreach (string name in selections)
                        if (!string.IsNullOrEmpty(name) && name.ToLowerInvariant().Contains("delusions"))
                        { found = true; break; }
                }
                if (found)
                {
                    DelusionsEffect.ForceActive();
                    // This runs before the UI fills the Items card, so the
                    // Items World fields themselves get their randomized values.
                    DelusionsEffect.SwapItemData();
                    WKLog.Info("Delusions: run marked active from save data.");
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions preload failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Postfix on HandItem.Initialize: reads the hand item's item field by reflection and
        /// randomizes that Item.
        /// </summary>
        private static void AfterHandInitialize(object __instance)
        {
            try
            {
                if (__instance == null || !DelusionsEffect.ActiveForHooks) return;
                FieldInfo itemField = __instance.GetType().GetField("item",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Item item = itemField == null ? null : itemField.GetValue(__instance) as Item;
                if (item != null) DelusionsEffect.RandomizeItem(item);
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions hand randomize failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Swaps the held item's displayed sprite for a random item's - the
        /// Hand keeps a fixed sprite and ignores the Item's one. The choice is
        /// cached per sprite key so the swap costs only an assignment.
        /// </summary>
        private static void AfterSetSprite(object __instance)
        {
            try
            {
                if (__instance == null || !DelusionsEffect.ActiveForHooks) return;
                // The throttle is keyed by the identity hash of the Hand object, so each hand is
                // swapped at most once per 0.4 s of unscaled time. SetSprite calls within that
                // window return early and keep the game's own sprite.
                int id = RuntimeHelpers.GetHashCode(__instance);
                float until;
                if (NextSpriteSwap.TryGetValue(id, out until) && UnityEngine.Time.unscaledTime < until) return;
                NextSpriteSwap[id] = UnityEngine.Time.unscaledTime + 0.4f;

                FieldInfo renderField = __instance.GetType().GetField("handSprite",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                SpriteRenderer renderer = renderField == null ? null : renderField.GetValue(__instance) as SpriteRenderer;
                if (renderer == null || renderer.sprite == null) return;
                string key = DelusionsEffect.Key(renderer.sprite.name);
                if (string.IsNullOrEmpty(key)) return;

                Sprite replacement = null;
                // Up to four picks. Any null pick, or one equal to the shown sprite, is removed
                // from HandChoice before the next try; if all four fail, the renderer keeps its
                // sprite.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    Sprite candidate = HandSpriteFor(key);
                    if (candidate != null && candidate != renderer.sprite) { replacement = candidate; break; }
                    HandChoice.Remove(key);
                }
                if (replacement == null) return;
                renderer.sprite = replacement;
                if (!LoggedHand.Contains(key))
                {
                    LoggedHand.Add(key);
                    WKLog.Info("Delusions: hand sprite '" + key + "' replaced (" + replacement.name + ").");
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions hand sprite failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Postfix on Item_Object.Start: randomizes each object once. Done.Add fails for an ID
        /// already handled, including one that a lifecycle hook marked earlier.
        /// </summary>
        private static void AfterStart(object __instance)
        {
            try
            {
                Item_Object obj = __instance as Item_Object;
                if (obj == null || !DelusionsEffect.ActiveForHooks) return;
                int id = obj.GetInstanceID();
                if (!Done.Add(id)) return;
                WKLog.Info("Delusions: spawn hook " + obj.name + " (data="
                           + (obj.itemData == null ? "?" : obj.itemData.prefabName) + ").");
                DelusionsEffect.RandomizeInstance(obj);
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions spawn randomize failed: " + ex.Message);
            }
        }
    }
}
