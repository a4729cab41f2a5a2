/*
 * Enforces a set of optional gameplay rules, each switched on through BindingState by an id
 * string, on the player's items, the current level, radios and a gamma effect. Harmony prefixes on
 * world pickup, the two inventory-add methods and pocketing from a hand cancel the original call
 * when an item breaks a rule. Depending on the rule, the item is then replaced with a piton,
 * dropped back into the world, or simply not taken. Tick handles the per-frame rules and throttles
 * itself to once per second. Game types and members are reached by reflection, and any that are
 * missing are skipped. All state is static, and ResetRun clears the per-run part so the purge and
 * radio scans run again in a new run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    internal static class NewBindingEffects
    {
        /// <summary>
        /// Radio transforms found by the latest ScanRadios call, rebuilt from scratch on every scan
        /// and read by UpdateRadios for the distance check.
        /// </summary>
        private static readonly List<Transform> Radios = new List<Transform>();
        private static readonly List<Component> Levels = new List<Component>();
        /// <summary>
        /// Original outline colours keyed by the identity hash of each PostProcessOutline setting,
        /// so restoring can put each setting's own first-seen colour back.
        /// </summary>
        private static readonly Dictionary<int, UnityEngine.Color> ThetaOutlineColors = new Dictionary<int, UnityEngine.Color>();
        /// <summary>
        /// Unscaled-time deadlines: Tick runs at most once a second and radio rescans happen at
        /// most every three seconds; zero means due now.
        /// </summary>
        private static float _nextTick, _nextRadioScan, _nextLevelScan;
        /// <summary>
        /// Radio station object found by FindDeltaStation; once found it is reused, and while still
        /// null each rescan tries the lookup again.
        /// </summary>
        private static object _deltaStation;
        private static bool _loggedDelta;
        /// <summary>
        /// Set once the inventory purge has run for this run, so Tick does not purge every second;
        /// cleared by ResetRun or when no inventory was found.
        /// </summary>
        private static bool _purged;
        private static bool _loggedTheta;
        /// <summary>
        /// Level component the player was last seen in by UpdateTheta; when it changes, this one is
        /// the level that gets destroyed.
        /// </summary>
        private static Component _thetaCurrent;
        private static bool _loggedRadio;

        /// <summary>
        /// Resets per-run state only; the cached station, the tracked Theta level, the saved
        /// outline colours and the log-once flags keep their values.
        /// </summary>
        internal static void ResetRun()
        {
            _purged = false; _nextTick = 0f; _nextRadioScan = 0f; _nextLevelScan = 0f; Radios.Clear(); Levels.Clear();
        }

        /// <summary>
        /// Installs every prefix once. A failure while patching OnPickup aborts the rest through
        /// the outer catch, but each later helper has its own try so one failed target does not
        /// stop the others.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Looked up by "Type:Method" name so the patch compiles without a hard reference;
                // a null result just skips this patch.
                MethodInfo target = AccessTools.Method("Item_Object:OnPickup");
                if (target != null)
                {
                    MethodInfo pre = typeof(NewBindingEffects).GetMethod("BeforePickup", BindingFlags.Static | BindingFlags.NonPublic);
                    harmony.Patch(target, new HarmonyMethod(pre));
                    WKLog.Info("New bindings: patched Item_Object.OnPickup.");
                }

                // Both add paths share the BeforeAddItem prefix, which finds the item among
                // whatever arguments each overload takes.
                PatchInventoryAdd(harmony, "Inventory:AddItemToInventoryScreen");
                PatchInventoryAdd(harmony, "Inventory:AddItemToInventoryCenter");
                PatchPocket(harmony);
            }
            catch (Exception ex) { WKLog.Warn("New bindings: pickup patch failed: " + ex.Message); }
        }

        /// <summary>
        /// Patches one inventory-add method by name with BeforeAddItem; a missing method is skipped
        /// silently, and only patch errors are logged.
        /// </summary>
        private static void PatchInventoryAdd(Harmony harmony, string target)
        {
            try
            {
                MethodInfo method = AccessTools.Method(target);
                if (method == null) return;
                MethodInfo pre = typeof(NewBindingEffects).GetMethod("BeforeAddItem", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(method, new HarmonyMethod(pre));
                WKLog.Info("New bindings: patched " + target + ".");
            }
            catch (Exception ex) { WKLog.Warn("New bindings: " + target + " patch failed: " + ex.Message); }
        }

        /// <summary>
        /// Attaches BeforePocket to the method that moves a hand item into the pockets, so the "I
        /// Cant Decide" rule can refuse pocketing.
        /// </summary>
        private static void PatchPocket(Harmony harmony)
        {
            try
            {
                MethodInfo method = AccessTools.Method("Inventory:TryPocketItemInHand");
                if (method == null) return;
                MethodInfo pre = typeof(NewBindingEffects).GetMethod("BeforePocket", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(method, new HarmonyMethod(pre));
                WKLog.Info("New bindings: patched Inventory.TryPocketItemInHand.");
            }
            catch (Exception ex) { WKLog.Warn("New bindings: pocket patch failed: " + ex.Message); }
        }

        /// <summary>
        /// Puts a refused item back into the world just in front of the player, using the game's
        /// own drop object for it. Nothing happens without a player or without a drop object, and
        /// every error is logged and swallowed.
        /// </summary>
        private static void DropAtPlayer(Item item)
        {
            try
            {
                if (item == null) return;
                var player = ENT_Player.GetPlayer();
                if (player == null) return;
                // Looked up with the exact bool parameter signature so an overload without it is
                // not picked; the call passes true.
                MethodInfo getDrop = typeof(Item).GetMethod("GetDropObject", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
                Item_Object obj = getDrop == null ? null : getDrop.Invoke(item, new object[] { true }) as Item_Object;
                if (obj == null) { WKLog.Warn("I Cant Decide: no drop object for " + Name(item)); return; }

                // Drop spot is 0.8 units ahead of the player; by default the item sits 0.4 above
                // that point.
                Vector3 feet = player.transform.position + player.transform.forward * 0.8f;
                Vector3 drop = feet + Vector3.up * 0.4f;
                // Casts from 2 units above the spot down 6 units against all layers, ignoring
                // triggers, so ground up to 4 units below the feet is found and the item is placed
                // 0.25 above the hit point.
                Ray ray = new Ray(feet + Vector3.up * 2f, Vector3.down);
                RaycastHit hit;
                if (Physics.Raycast(ray, out hit, 6f, ~0, QueryTriggerInteraction.Ignore))
                    drop = hit.point + Vector3.up * 0.25f;

                // Detaches while keeping the world pose, then activates the object before placing
                // it, so it is neither moved with a parent nor left hidden.
                obj.transform.SetParent(null, true);
                obj.gameObject.SetActive(true);
                obj.transform.position = drop;
                // A non-kinematic body is made sure of and given a small downward speed so the
                // item falls and settles instead of floating.
                Rigidbody rb = obj.GetComponent<Rigidbody>();
                if (rb == null) rb = obj.gameObject.AddComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.isKinematic = false;
                    rb.WakeUp();
                    rb.linearVelocity = new Vector3(0f, -0.5f, 0f);
                }
                // Includes inactive children; with none at all a 0.3-unit box collider is added so
                // the item can still rest on the ground and be picked up, otherwise every existing
                // collider is switched on.
                Collider[] cols = obj.GetComponentsInChildren<Collider>(true);
                if (cols.Length == 0)
                {
                    BoxCollider col = obj.gameObject.AddComponent<BoxCollider>();
                    col.size = Vector3.one * 0.3f;
                }
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i] != null) cols[i].enabled = true;
                WKLog.Info("I Cant Decide: dropped " + Name(item) + " at " + drop.ToString("0.0"));
            }
            catch (Exception ex) { WKLog.Warn("I Cant Decide drop failed: " + ex.Message); }
        }

        /// <summary>
        /// Harmony prefix on pocketing; returning false skips the game's method. handID must keep
        /// this name to bind to the original parameter.
        /// </summary>
        private static bool BeforePocket(Inventory __instance, int handID)
        {
            try
            {
                // Rule is off, no inventory, empty hand or a trinket: pocketing goes ahead as
                // usual.
                if (!BindingState.IsActive("evrovia_i_cant_decide") || __instance == null) return true;
                Item item = HandItemAt(__instance, handID);
                if (item == null || IsTrinket(item)) return true;

                // Weapons and tools fall under the weapon limit, not the pocket rule.
                bool denied = !IsWeaponOrTool(item) && (!item.pocketable || !CanPocket(__instance, item));
                // On refusal the item is dropped as a world object first and then cleared from the
                // hand, so it is not lost; a failing clear is ignored and the original still stays
                // skipped.
                if (denied)
                {
                    DropAtPlayer(item);
                    MethodInfo clear = typeof(Inventory).GetMethod("ClearItemFromHand", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (clear != null) { try { clear.Invoke(__instance, new object[] { item }); } catch { } }
                    return false;
                }
            }
            catch { }
            // Any exception falls through to true so a broken check never blocks the game's own
            // pocketing.
            return true;
        }

        /// <summary>
        /// Prefix for both inventory-add methods; __args holds the original call's arguments, and
        /// the first one that is an Item is taken as the item being added.
        /// </summary>
        private static bool BeforeAddItem(object[] __args)
        {
            try
            {
                Item item = null;
                for (int i = 0; __args != null && i < __args.Length; i++) { item = __args[i] as Item; if (item != null) break; }
                if (item == null) return true;
                string name = Name(item).ToLowerInvariant();
                string prefab = (item.prefabName ?? string.Empty).ToLowerInvariant();

                // Rules are checked in a fixed order: the piton rule wins over the grub rule,
                // which wins over the carry limit. Here a piton is dropped at the player and the
                // original item is not added.
                if (BindingState.IsActive("evrovia_only_piton") && !IsPitonAllowed(name, prefab) && !IsTrinket(item))
                {
                    PitonReplacement.DropAtPlayer(ENT_Player.GetPlayer());
                    return false;
                }
                // Grub-like items are refused without dropping anything, so they are simply not
                // taken.
                if (BindingState.IsActive("evrovia_no_grubs") && IsGrub(name, prefab))
                    return false;
                // A refused item is put back into the world through DropAtPlayer rather than being
                // lost.
                if (BindingState.IsActive("evrovia_i_cant_decide") && !CanCarry(item))
                {
                    DropAtPlayer(item);
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Prefix on picking up a world item; returning false leaves the object where it is, and
        /// any error lets the pickup proceed.
        /// </summary>
        private static bool BeforePickup(object __instance)
        {
            try
            {
                Item_Object pickup = __instance as Item_Object;
                if (pickup == null || pickup.itemData == null) return true;
                Item item = pickup.itemData;
                string name = Name(item);
                string lower = name.ToLowerInvariant();
                string prefab = (item.prefabName ?? string.Empty).ToLowerInvariant();

                // The name passed here keeps its original casing, while the prefab is lower-cased.
                if (BindingState.IsActive("evrovia_only_piton") && !IsPitonAllowed(name, prefab) && !IsTrinket(item))
                {
                    WKLog.Info("Only Piton: replacing " + name + " with a piton.");
                    // A piton is spawned with the same position, rotation and parent as the
                    // original, which is then destroyed, so the swap happens where the item lay.
                    PitonReplacement.ReplaceAt(pickup.transform.position, pickup.transform.rotation, pickup.transform.parent);
                    UnityEngine.Object.Destroy(pickup.gameObject);
                    return false;
                }
                // Grub and slug items stay in the world untouched; only a log line is written.
                if (BindingState.IsActive("evrovia_no_grubs") && IsGrub(lower, prefab))
                {
                    WKLog.Info("No Grubs: blocked pickup of " + name);
                    return false;
                }
                // Unlike the add path, a refused pickup leaves the object lying there, since it
                // never left the world.
                if (BindingState.IsActive("evrovia_i_cant_decide") && !CanCarry(item))
                {
                    WKLog.Info("I Cant Decide: inventory rule blocked " + name);
                    return false;
                }
            }
            catch (Exception ex) { WKLog.Warn("New bindings pickup check failed: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Safe to call every frame. It uses unscaled time, so it keeps running while the game's
        /// time scale is zero, and it does its work once per second.
        /// </summary>
        internal static void Tick(ENT_Player player)
        {
            // Deadline is moved before the work runs, so a throwing step still waits a full second
            // before the next attempt.
            if (player == null || Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 1f;
            try
            {
                // The purge itself runs once per run because of _purged; calling it here each
                // second only retries until an inventory exists.
                if (BindingState.IsActive("evrovia_only_piton") || BindingState.IsActive("evrovia_no_grubs")) PurgeInventory();
                if (BindingState.IsActive("evrovia_theta")) UpdateTheta(player);
                if (BindingState.IsActive("evrovia_experimental_music")) UpdateRadios(player);
                if (BindingState.IsActive("evrovia_gamma")) GammaEffect.Ensure();
            }
            catch (Exception ex) { WKLog.Warn("New bindings tick failed: " + ex.Message); }
        }

        /// <summary>
        /// Carry limit for "I Cant Decide". Trinkets are always allowed, and so is any item when no
        /// inventory can be found; otherwise the weapon limit or the pocket rule decides.
        /// </summary>
        private static bool CanCarry(Item item)
        {
            if (item == null || IsTrinket(item)) return true;
            // Falls back to the player's inventory when the static instance is not set yet.
            Inventory inventory = Inventory.instance != null ? Inventory.instance : ENT_Player.GetInventory();
            if (inventory == null) return true;
            // At most one weapon or tool: allowed only if no other one is held, with the item
            // itself excluded so it is not counted against itself.
            if (IsWeaponOrTool(item)) return CountWeapons(inventory, item) == 0;
            // Other items must be pocketable and fit the single-type pocket rule checked in
            // CanPocket.
            return item.pocketable && CanPocket(inventory, item);
        }

        /// <summary>
        /// Plain substring test over name plus prefab, lower-cased; for example a prefab called
        /// "Item_Flashlight" matches through "flashlight".
        /// </summary>
        private static bool IsWeaponOrTool(Item item)
        {
            if (item == null) return false;
            string s = ((item.itemName ?? string.Empty) + " " + (item.prefabName ?? string.Empty)).ToLowerInvariant();
            return s.Contains("hammer") || s.Contains("gun") || s.Contains("flashlight");
        }

        /// <summary>
        /// Counts weapons and tools across bag, hands and pouches, skipping the excluded item and
        /// trinkets. Containers or fields that are missing count as empty.
        /// </summary>
        private static int CountWeapons(Inventory inventory, Item exclude)
        {
            int n = 0;
            IList bag = ReadList(inventory, "bagItems");
            if (bag != null) foreach (object o in bag) { Item x = o as Item; if (x != null && x != exclude && IsWeaponOrTool(x) && !IsTrinket(x)) n++; }
            Array hands = ReadArray(inventory, "itemHands");
            // Each hand slot is an object whose public "currentItem" field holds the held item;
            // empty slots are skipped.
            if (hands != null) for (int i = 0; i < hands.Length; i++) { object h = hands.GetValue(i); FieldInfo f = h == null ? null : h.GetType().GetField("currentItem"); Item x = f == null ? null : f.GetValue(h) as Item; if (x != null && x != exclude && IsWeaponOrTool(x) && !IsTrinket(x)) n++; }
            IList pouches = ReadList(inventory, "pouches");
            // Pouches keep their contents in a "pouchItems" list, read by reflection from each
            // pouch.
            if (pouches != null) foreach (object c in pouches) { if (c == null) continue; FieldInfo itemsField = c.GetType().GetField("pouchItems", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); IList stored = itemsField == null ? null : itemsField.GetValue(c) as IList; if (stored == null) continue; foreach (object o in stored) { Item x = o as Item; if (x != null && x != exclude && IsWeaponOrTool(x) && !IsTrinket(x)) n++; } }
            return n;
        }

        /// <summary>
        /// Pocket rule: the other pocketed items must all share this item's type and number fewer
        /// than three. Holding two "flare" items and adding a third gives total 2, same 2, so it is
        /// allowed; a fourth sees total 3 and is refused, and one rope among them sets different
        /// and refuses any flare.
        /// </summary>
        private static bool CanPocket(Inventory inventory, Item item)
        {
            int same = 0, total = 0; bool different = false;
            string type = ItemType(item);
            CountPocketable(inventory, item, type, ref same, ref total, ref different);
            return !different && total < 3 && same == total;
        }

        /// <summary>
        /// Walks bag, hands and pouches the same way CountWeapons does, handing every found item to
        /// CountItem, which updates the three counters.
        /// </summary>
        private static void CountPocketable(Inventory inventory, Item exclude, string type, ref int same, ref int total, ref bool different)
        {
            IList bag = ReadList(inventory, "bagItems");
            if (bag != null) foreach (object o in bag) CountItem(o as Item, exclude, type, ref same, ref total, ref different);
            Array hands = ReadArray(inventory, "itemHands");
            if (hands != null) for (int i = 0; i < hands.Length; i++) { object h = hands.GetValue(i); FieldInfo f = h == null ? null : h.GetType().GetField("currentItem"); CountItem(f == null ? null : f.GetValue(h) as Item, exclude, type, ref same, ref total, ref different); }
            IList pouches = ReadList(inventory, "pouches");
            if (pouches != null) foreach (object c in pouches) { if (c == null) continue; FieldInfo f = c.GetType().GetField("pouchItems", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); IList items = f == null ? null : f.GetValue(c) as IList; if (items != null) foreach (object o in items) CountItem(o as Item, exclude, type, ref same, ref total, ref different); }
        }

        /// <summary>
        /// Only pocketable, non-trinket, non-weapon items other than the excluded one count. Each
        /// counted item raises total and either raises same or sets different.
        /// </summary>
        private static void CountItem(Item other, Item exclude, string type, ref int same, ref int total, ref bool different)
        {
            if (other == null || other == exclude || IsTrinket(other) || !other.pocketable || IsWeaponOrTool(other)) return;
            total++;
            if (ItemType(other) == type) same++; else different = true;
        }

        /// <summary>
        /// Returns null for an out-of-range handID or on any reflection error, which makes
        /// BeforePocket let the game proceed.
        /// </summary>
        private static Item HandItemAt(Inventory inventory, int handID)
        {
            try { Array hands = ReadArray(inventory, "itemHands"); if (hands == null || handID < 0 || handID >= hands.Length) return null; object h = hands.GetValue(handID); FieldInfo f = h == null ? null : h.GetType().GetField("currentItem"); return f == null ? null : f.GetValue(h) as Item; }
            catch { return null; }
        }

        /// <summary>
        /// Trinkets are exempt from every rule here. A match on "trinket" in the prefab, name or
        /// tag strings, the HasTag check, or any entry of itemTags is enough, and each check is
        /// guarded so a throwing one is skipped.
        /// </summary>
        private static bool IsTrinket(Item item)
        {
            if (item == null) return false;
            string prefab = (item.prefabName ?? string.Empty).ToLowerInvariant();
            string name = (item.itemName ?? string.Empty).ToLowerInvariant();
            string tag = (item.itemTag ?? string.Empty).ToLowerInvariant();
            if (prefab.Contains("trinket") || name.Contains("trinket") || tag.Contains("trinket")) return true;
            // Tested against the lower-case tag text only.
            try { if (item.HasTag("trinket")) return true; } catch { }
            try
            {
                IList tags = item.itemTags;
                if (tags != null) foreach (object t in tags) { string s = t == null ? null : t.ToString(); if (s != null && s.ToLowerInvariant().Contains("trinket")) return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Type key for the pocket rule: the first non-null of tag, prefab name and item name,
        /// normalized so clone suffixes and casing do not split one type into two.
        /// </summary>
        private static string ItemType(Item item)
        {
            if (item == null) return string.Empty;
            return Normalize(item.itemTag ?? item.prefabName ?? item.itemName);
        }

        /// <summary>
        /// Looks only at fields declared on the runtime type itself; a private field declared in a
        /// base class is not found this way, unlike with ReadField.
        /// </summary>
        private static Array ReadArray(object target, string name)
        {
            FieldInfo f = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return f == null ? null : f.GetValue(target) as Array;
        }

        /// <summary>
        /// Removes items the piton or grub rules forbid from the bag once per run. When the piton
        /// rule is on, a piton is dropped for each removed item.
        /// </summary>
        private static void PurgeInventory()
        {
            // Flag is set before the work so the purge is not repeated every tick, and it is
            // cleared again below only when there is no inventory yet, so the next tick retries.
            if (_purged) return;
            _purged = true;
            Inventory inventory = Inventory.instance != null ? Inventory.instance : ENT_Player.GetInventory();
            if (inventory == null) { _purged = false; return; }
            try
            {
                IList bag = ReadList(inventory, "bagItems");
                if (bag == null) return;
                // Walks from the end so that, if clearing an item shrinks the bag list, earlier
                // indices still point at unvisited items.
                for (int i = bag.Count - 1; i >= 0; i--)
                {
                    Item item = bag[i] as Item;
                    if (item == null || IsAllowed(item)) continue;
                    MethodInfo clear = typeof(Inventory).GetMethod("ClearItemFromInventory", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (clear != null)
                    {
                        clear.Invoke(inventory, new object[] { item });
                        WKLog.Info("New bindings: purged " + Name(item));
                        // Each purged item under the piton rule gets a piton at the player's feet,
                        // matching what BeforeAddItem does.
                        if (BindingState.IsActive("evrovia_only_piton")) PitonReplacement.DropAtPlayer(ENT_Player.GetPlayer());
                    }
                }
            }
            catch (Exception ex) { WKLog.Warn("New bindings purge failed: " + ex.Message); }
        }

        /// <summary>
        /// Purge filter: trinkets pass, and an item fails only when an active rule forbids it.
        /// </summary>
        private static bool IsAllowed(Item item)
        {
            if (item == null || IsTrinket(item)) return true;
            string name = (Name(item) ?? string.Empty).ToLowerInvariant();
            string prefab = (item.prefabName ?? string.Empty).ToLowerInvariant();
            if (BindingState.IsActive("evrovia_only_piton") && !IsPitonAllowed(name, prefab)) return false;
            if (BindingState.IsActive("evrovia_no_grubs") && IsGrub(name, prefab)) return false;
            return true;
        }

        /// <summary>
        /// Which items count as allowed under the piton rule is left to PitonReplacement.
        /// </summary>
        private static bool IsPitonAllowed(string name, string prefab) { return PitonReplacement.IsExempt(name, prefab); }
        /// <summary>
        /// Substring match on "grub" or "slug" in the name or prefab, so any prefab containing
        /// either word counts.
        /// </summary>
        private static bool IsGrub(string name, string prefab) { return name.Contains("grub") || prefab.Contains("grub") || name.Contains("slug") || prefab.Contains("slug"); }

        /// <summary>
        /// "Experimental Music" rule. The radio list is refreshed every three seconds, and standing
        /// within 2 units of any tracked radio deals 0.5 damage on this tick.
        /// </summary>
        private static void UpdateRadios(ENT_Player player)
        {
            if (Time.unscaledTime >= _nextRadioScan)
            {
                _nextRadioScan = Time.unscaledTime + 3f;
                ScanRadios();
            }
            Vector3 p = player.transform.position;
            for (int i = 0; i < Radios.Count; i++)
            {
                Transform radio = Radios[i];
                // Stops at the first radio in range, so several nearby radios still cause only one
                // hit per tick: at most 0.5 damage a second.
                if (radio != null && Vector3.Distance(p, radio.position) <= 2f) { RunTimers.ApplyDamage(player, 0.5f); return; }
            }
        }

        /// <summary>
        /// Rebuilds the radio list and, when the station is known, switches each radio to it
        /// through fields and SetStation. Warnings and the summary are logged only once.
        /// </summary>
        private static void ScanRadios()
        {
            try
            {
                Type radioType = AccessTools.TypeByName("ENV_Radio");
                if (radioType == null) { if (!_loggedRadio) { _loggedRadio = true; WKLog.Warn("Experimental Music: ENV_Radio type not found."); } return; }
                if (_deltaStation == null) _deltaStation = FindDeltaStation();
                // Inactive radios are included so they are tracked and retuned before they switch
                // on.
                UnityEngine.Object[] radios = UnityEngine.Object.FindObjectsOfType(radioType, true);
                Radios.Clear();
                int set = 0;
                for (int i = 0; i < radios.Length; i++)
                {
                    Component c = radios[i] as Component;
                    // Skips objects that are not in a valid scene, so only radios that exist in a
                    // loaded scene are tracked.
                    if (c == null || !c.gameObject.scene.IsValid()) continue;
                    Radios.Add(c.transform);
                    // Both fields are written before SetStation so the radio's own setting agrees
                    // with the station it is told to play; set counts only radios whose SetStation
                    // was invoked.
                    if (_deltaStation != null)
                    {
                        try
                        {
                            FieldInfo useStation = radioType.GetField("useRadioStation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (useStation != null) useStation.SetValue(c, true);
                            FieldInfo station = radioType.GetField("radioStation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (station != null) station.SetValue(c, _deltaStation);
                            MethodInfo setStation = radioType.GetMethod("SetStation", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (setStation != null) { setStation.Invoke(c, new object[] { _deltaStation }); set++; }
                        }
                        catch (Exception ex) { if (!_loggedDelta) { _loggedDelta = true; WKLog.Warn("Experimental Music: SetStation failed: " + ex.Message); } }
                    }
                }
                // Summary is logged once per session, since _loggedRadio is never cleared.
                if (!_loggedRadio) { _loggedRadio = true; WKLog.Info("Experimental Music: tracking " + Radios.Count + " radio(s), stationFound=" + (_deltaStation != null) + "."); }
                if (set > 0 && !_loggedDelta) { _loggedDelta = true; WKLog.Info("Experimental Music: set " + set + " radio(s) to Delta-0019."); }
            }
            catch (Exception ex) { WKLog.Warn("Experimental Music radio scan failed: " + ex.Message); }
        }

        /// <summary>
        /// Finds the level the player is in. It first asks WorldLoader for the closest level to the
        /// player, and falls back to matching the name from MassForms against loaded M_Level
        /// components.
        /// </summary>
        private static Component CurrentLevelComponent(ENT_Player player)
        {
            try
            {
                Type worldType = AccessTools.TypeByName("WorldLoader");
                if (worldType == null) return null;
                // The exact Vector3 signature is required; when the method is missing, the
                // name-based fallback below is used.
                MethodInfo atPos = worldType.GetMethod("GetClosestLevelToPosition", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Vector3) }, null);
                if (atPos != null)
                {
                    object state = atPos.Invoke(null, new object[] { player.transform.position });
                    Component root = state as Component;
                    if (root != null) return root;
                    // The call may return a component directly or a state object that exposes the
                    // level through GetLevel.
                    if (state != null)
                    {
                        MethodInfo getLevel = state.GetType().GetMethod("GetLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        Component level = getLevel == null ? null : getLevel.Invoke(state, null) as Component;
                        if (level != null) return level;
                    }
                }
                // Null or empty name means no level can be matched and Theta does nothing this
                // tick.
                string want = MassForms.CurrentLevelName();
                if (string.IsNullOrEmpty(want)) return null;
                Type levelType = AccessTools.TypeByName("M_Level");
                if (levelType == null) return null;
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(levelType);
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i] as Component;
                    if (c == null || !c.gameObject.scene.IsValid()) continue;
                    string name = ReadLevelName(c);
                    // Names match when equal or when either contains the other. For example,
                    // "Level_A" matches a wanted "Level_A_02", and the first such component found
                    // is returned.
                    if (string.IsNullOrEmpty(name) || (name != want && !want.Contains(name) && !name.Contains(want))) continue;
                    return c;
                }
            }
            catch (Exception ex) { WKLog.Warn("Theta: level detection failed: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Looks up the radio station by searching every region's radioStations list in the asset
        /// database for a lower-cased name containing "delta0019" or "delta_0019". If none is found
        /// there, it tries local stations and then the "harvester" region; returns null if all
        /// fail.
        /// </summary>
        private static object FindDeltaStation()
        {
            try
            {
                Type databaseType = AccessTools.TypeByName("WKAssetDatabase");
                if (databaseType == null) return null;
                // The asset database is loaded from Resources under this name with the type found
                // above; if either is missing the search ends with null.
                UnityEngine.Object database = Resources.Load("WK_AssetDatabase", databaseType);
                if (database == null) return null;
                FieldInfo regions = databaseType.GetField("regionAssets", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                IList regionList = regions == null ? null : regions.GetValue(database) as IList;
                if (regionList == null) return null;
                for (int r = 0; r < regionList.Count; r++)
                {
                    object region = regionList[r];
                    if (region == null) continue;
                    FieldInfo stationsField = region.GetType().GetField("radioStations", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    IList stations = stationsField == null ? null : stationsField.GetValue(region) as IList;
                    if (stations == null) continue;
                    for (int i = 0; i < stations.Count; i++)
                    {
                        object candidate = stations[i];
                        UnityEngine.Object obj = candidate as UnityEngine.Object;
                        if (obj == null) continue;
                        string n = obj.name.ToLowerInvariant();
                        if (n.Contains("delta0019") || n.Contains("delta_0019"))
                        {
                            WKLog.Info("Experimental Music: found station " + obj.name + ".");
                            return candidate;
                        }
                    }
                }
                // Fallbacks run only after the database search has found nothing; the local list
                // is tried before the region list.
                object local = FindLocalStation() ?? FindHarvesterRegionStation();
                if (local != null)
                {
                    UnityEngine.Object o = local as UnityEngine.Object;
                    WKLog.Info("Experimental Music: found station " + (o == null ? "?" : o.name) + " (fallback).");
                    return local;
                }
                WKLog.Warn("Experimental Music: RadioStation_Delta0019 not found; radios keep their original station (2m damage still works).");
            }
            catch (Exception ex) { WKLog.Warn("Experimental Music station lookup failed: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Asks ENV_RadioStation for its local stations through a static method and filters them by
        /// name the same way.
        /// </summary>
        private static object FindLocalStation()
        {
            try
            {
                Type type = AccessTools.TypeByName("ENV_RadioStation");
                MethodInfo get = type == null ? null : type.GetMethod("GetLocalRadioStations", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                IList stations = get == null ? null : get.Invoke(null, null) as IList;
                return ScanStations(stations);
            }
            catch { return null; }
        }

        /// <summary>
        /// Fetches the "harvester" region asset through CL_AssetManager, with an empty second
        /// argument, and scans its radioStations list.
        /// </summary>
        private static object FindHarvesterRegionStation()
        {
            try
            {
                Type assetManager = AccessTools.TypeByName("CL_AssetManager");
                MethodInfo getRegion = assetManager == null ? null : assetManager.GetMethod("GetRegionAsset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (getRegion == null) return null;
                // Any reflection failure returns null, so the caller just reports that no station
                // was found.
                object region = getRegion.Invoke(null, new object[] { "harvester", string.Empty });
                if (region == null) return null;
                FieldInfo stationsField = region.GetType().GetField("radioStations", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return ScanStations(stationsField == null ? null : stationsField.GetValue(region) as IList);
            }
            catch { return null; }
        }

        /// <summary>
        /// Shared name filter: the first UnityEngine.Object whose lower-cased name contains either
        /// spelling is returned; entries of other types are skipped.
        /// </summary>
        private static object ScanStations(IList stations)
        {
            if (stations == null) return null;
            for (int i = 0; i < stations.Count; i++)
            {
                object candidate = stations[i];
                UnityEngine.Object o = candidate as UnityEngine.Object;
                if (o == null) continue;
                string n = o.name.ToLowerInvariant();
                if (n.Contains("delta0019") || n.Contains("delta_0019")) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Theta rule: when the player's level changes, the previous level's root object is
        /// destroyed, after its post-process volumes are detached.
        /// </summary>
        private static void UpdateTheta(ENT_Player player)
        {
            Component current = CurrentLevelComponent(player);
            if (current == null) return;

            // The first level found is only recorded; nothing is destroyed until the player is
            // seen in a different level.
            if (_thetaCurrent == null) { _thetaCurrent = current; return; }
            if (_thetaCurrent == current) return;
            Component old = _thetaCurrent;
            _thetaCurrent = current;
            // Unity's == also treats a destroyed component as null, so a level already gone is not
            // destroyed twice.
            if (old == null) return;

            // Volumes are moved out before Destroy, because destroying the root also destroys its
            // children, which would remove their post-processing.
            PreserveVolumes(old.gameObject);
            TweenSafety.KillFor(old.gameObject);
            WKLog.Info("Theta: removing previous level '" + ReadLevelName(old) + "'.");
            UnityEngine.Object.Destroy(old.gameObject);
        }

        /// <summary>
        /// Unlike ReadArray and ReadList, walks up the base types so private fields declared in a
        /// parent class are found too; returns null if no class in the chain declares the name.
        /// </summary>
        private static object ReadField(object target, string name)
        {
            if (target == null) return null;
            // First declaring type wins, so a field hidden by a derived class is read from the
            // derived one.
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(target);
            }
            return null;
        }

        /// <summary>
        /// Writes the first matching field found from the runtime type upward; does nothing when no
        /// class declares it.
        /// </summary>
        private static void WriteField(object target, string name, object value)
        {
            if (target == null) return;
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) { f.SetValue(target, value); return; }
            }
        }

        /// <summary>
        /// Detaches every post-process volume under the level root so they survive its destruction;
        /// they keep their world position.
        /// </summary>
        private static void PreserveVolumes(GameObject levelRoot)
        {
            if (levelRoot == null) return;
            try
            {
                foreach (MonoBehaviour mb in levelRoot.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    string typeName = mb.GetType().Name;
                    // Matched by type name, so any component type whose name contains
                    // "PostProcessVolume" is kept as well.
                    if (typeName != "PostProcessVolume" && !typeName.Contains("PostProcessVolume")) continue;
                    mb.transform.SetParent(null, true);
                    WKLog.Info("Theta: preserved " + typeName + " '" + mb.gameObject.name + "'.");
                }
            }
            catch (Exception ex) { WKLog.Warn("Theta: preserve volumes failed: " + ex.Message); }
        }

        /// <summary>
        /// Same detaching as PreserveVolumes, but it finds components by the post-processing
        /// volume's full type name; a missing type or root does nothing.
        /// </summary>
        private static void PreservePostProcessVolumes(GameObject levelRoot)
        {
            try
            {
                Type volumeType = AccessTools.TypeByName("UnityEngine.Rendering.PostProcessing.PostProcessVolume");
                if (volumeType == null || levelRoot == null) return;
                Component[] volumes = levelRoot.GetComponentsInChildren(volumeType, true);
                if (volumes == null) return;
                for (int i = 0; i < volumes.Length; i++)
                {
                    Component volume = volumes[i];
                    if (volume == null) continue;
                    volume.transform.SetParent(null, true);
                    WKLog.Info("Theta: preserved PostProcessVolume '" + volume.gameObject.name + "'.");
                }
            }
            catch (Exception ex) { WKLog.Warn("Theta: preserve volumes failed: " + ex.Message); }
        }

        /// <summary>
        /// Turns the outline colour of every PostProcessOutline setting in all loaded volumes green
        /// and marks it overridden. Each setting's colour before the first change is saved for
        /// RestoreThetaOutline.
        /// </summary>
        private static void ApplyThetaOutline()
        {
            try
            {
                Type volumeType = AccessTools.TypeByName("UnityEngine.Rendering.PostProcessing.PostProcessVolume");
                if (volumeType == null) return;
                UnityEngine.Object[] volumes = Resources.FindObjectsOfTypeAll(volumeType);
                foreach (UnityEngine.Object o in volumes)
                {
                    Component volume = o as Component;
                    if (volume == null) continue;
                    // The instance profile is read first and the shared profile only when it is
                    // null.
                    object profile = ReadField(volume, "profile") ?? ReadField(volume, "sharedProfile");
                    if (profile == null) continue;
                    IList settings = ReadField(profile, "settings") as IList;
                    if (settings == null) continue;
                    for (int i = 0; i < settings.Count; i++)
                    {
                        object setting = settings[i];
                        if (setting == null) continue;
                        if (setting.GetType().Name != "PostProcessOutline") continue;
                        object colorState = ReadField(setting, "color");
                        if (colorState == null) continue;
                        // Identity hash rather than GetHashCode, so the key follows the setting
                        // object itself even if its type overrides hashing.
                        int key = RuntimeHelpers.GetHashCode(setting);
                        // Only the first colour seen is stored, so applying again does not
                        // overwrite the saved colour with the green already written.
                        if (!ThetaOutlineColors.ContainsKey(key))
                        {
                            object prior = ReadField(colorState, "value");
                            if (prior is UnityEngine.Color) ThetaOutlineColors[key] = (UnityEngine.Color)prior;
                        }
                        // The colour is wrapped in a parameter object; both its value and its
                        // override flag are set so the profile actually uses the new colour.
                        WriteField(colorState, "value", new UnityEngine.Color(0.0f, 1.0f, 0.0f, 1.0f));
                        WriteField(colorState, "overrideState", true);
                    }
                }
            }
            catch (Exception ex) { WKLog.Warn("Theta outline recolour failed: " + ex.Message); }
        }

        /// <summary>
        /// Writes each saved colour back to the outline settings that can still be found by
        /// identity hash, and does nothing when nothing was saved.
        /// </summary>
        private static void RestoreThetaOutline()
        {
            if (ThetaOutlineColors.Count == 0) return;
            try
            {
                Type volumeType = AccessTools.TypeByName("UnityEngine.Rendering.PostProcessing.PostProcessVolume");
                if (volumeType == null) { ThetaOutlineColors.Clear(); return; }
                UnityEngine.Object[] volumes = Resources.FindObjectsOfTypeAll(volumeType);
                foreach (UnityEngine.Object o in volumes)
                {
                    Component volume = o as Component;
                    if (volume == null) continue;
                    object profile = ReadField(volume, "profile") ?? ReadField(volume, "sharedProfile");
                    IList settings = profile == null ? null : ReadField(profile, "settings") as IList;
                    if (settings == null) continue;
                    for (int i = 0; i < settings.Count; i++)
                    {
                        object setting = settings[i];
                        if (setting == null) continue;
                        if (setting.GetType().Name != "PostProcessOutline") continue;
                        UnityEngine.Color prior;
                        if (!ThetaOutlineColors.TryGetValue(RuntimeHelpers.GetHashCode(setting), out prior)) continue;
                        object colorState = ReadField(setting, "color");
                        if (colorState == null) continue;
                        WriteField(colorState, "value", prior);
                    }
                }
            }
            catch { }
            // The map is cleared even if the restore threw, so the next apply saves fresh colours.
            ThetaOutlineColors.Clear();
        }

        /// <summary>
        /// Spawns a short-lived point light 2 units above the position, without shadows; Destroy
        /// with a delay removes it after 0.6 seconds.
        /// </summary>
        private static void SpawnThetaFlash(Vector3 position)
        {
            try
            {
                GameObject light = new GameObject("EvroviaThetaOutlineFlash");
                light.transform.position = position + Vector3.up * 2.0f;
                Light l = light.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new UnityEngine.Color(1.0f, 0.23f, 0.18f);
                l.range = 35.0f;
                l.intensity = 4.0f;
                l.shadows = LightShadows.None;
                UnityEngine.Object.Destroy(light, 0.6f);
            }
            catch { }
        }

        /// <summary>
        /// Reads the level's "levelName" field; null when the field is missing, is not a string, or
        /// reading throws.
        /// </summary>
        private static string ReadLevelName(Component level)
        {
            try { FieldInfo f = level.GetType().GetField("levelName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); return f == null ? null : f.GetValue(level) as string; }
            catch { return null; }
        }

        /// <summary>
        /// Display name for logs and rule checks: itemName, else prefabName, else empty, so callers
        /// never get null.
        /// </summary>
        private static string Name(Item item)
        {
            return item == null ? string.Empty : (item.itemName ?? item.prefabName ?? string.Empty);
        }

        /// <summary>
        /// Removes the "(Clone)" suffix Unity adds to instantiated objects, then trims and
        /// lower-cases; for example "Flare(Clone) " becomes "flare".
        /// </summary>
        private static string Normalize(string value)
        {
            return value == null ? string.Empty : value.Replace("(Clone)", string.Empty).Replace("(clone)", string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Reads a named field of the runtime type as an IList; null when the field is missing or
        /// holds a non-list.
        /// </summary>
        private static IList ReadList(object target, string name)
        {
            FieldInfo f = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return f == null ? null : f.GetValue(target) as IList;
        }
    }
}
