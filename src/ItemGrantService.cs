/*
 * Finds an item prefab in the loaded item database by name or keywords, reads its itemData field
 * through reflection, and passes that data to the inventory's AddItemToInventoryCenter once per
 * requested copy. Every public entry point calls Resolve first, which finds and caches that
 * method. GrantByKeyword and GrantPrefab share one cached itemData FieldInfo. Grant walks a base
 * name and then its fallbacks in order, trying the database and then AssetService for each name,
 * and stops at the first name that is granted.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Hands a real, vanilla inventory item to the player through the game's own
    // AddItemToInventoryCenter(Item).
    internal static class ItemGrantService
    {
        /// <summary>
        /// Cached overload of AddItemToInventoryCenter taking one Item; it stays null until Resolve
        /// succeeds.
        /// </summary>
        private static MethodInfo _addToInventory;
        /// <summary>
        /// Looked up on the type of the first prefab granted and then reused for every later
        /// prefab, whichever method found that prefab.
        /// </summary>
        private static FieldInfo _itemDataField;

        /// <summary>
        /// Returns true at once when the method is already cached; after a failure nothing is
        /// cached, so the next call searches again.
        /// </summary>
        private static bool Resolve()
        {
            if (_addToInventory != null) return true;
            Type inv = AccessTools.TypeByName("Inventory");
            Type item = AccessTools.TypeByName("Item");
            if (inv == null || item == null)
            {
                WKLog.Warn("ItemGrant: Inventory/Item types missing.");
                return false;
            }
            // Asks for the overload whose only parameter is exactly Item, whether it is public or
            // not.
            _addToInventory = inv.GetMethod("AddItemToInventoryCenter",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { item }, null);
            WKLog.Info("ItemGrant: add=" + (_addToInventory != null));
            return _addToInventory != null;
        }

        internal static bool GrantByKeyword(ENT_Player player, string keyword, int count)
        {
            if (player == null || !Resolve()) return false;
            IList prefabs = VanillaAssets.Items();
            if (prefabs == null) { WKLog.Warn("ItemGrant: no item database."); return false; }
            object found = null;
            string foundName = null;
            for (int i = 0; i < prefabs.Count; i++)
            {
                object p = prefabs[i];
                UnityEngine.Object uo = p as UnityEngine.Object;
                if (uo == null) continue;
                // The name is lowercased but the keyword is not, so only a lowercase keyword can
                // match; the first prefab in list order wins.
                string n = uo.name.ToLowerInvariant();
                if (!n.Contains(keyword)) continue;
                found = p; foundName = uo.name; break;
            }
            if (found == null) { WKLog.Warn("ItemGrant: no item name contains '" + keyword + "'."); return false; }
            try
            {
                if (_itemDataField == null)
                    _itemDataField = found.GetType().GetField("itemData", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                object itemData = _itemDataField != null ? _itemDataField.GetValue(found) : null;
                if (itemData == null) return false;
                Inventory inv = ENT_Player.GetInventory();
                if (inv == null) return false;
                // With count zero or below nothing is added, yet the grant is still logged and
                // true is returned.
                for (int i = 0; i < count; i++) _addToInventory.Invoke(inv, new[] { itemData });
                WKLog.Info("ItemGrant: granted " + count + "x " + foundName + ".");
                return true;
            }
            catch (Exception ex) { WKLog.Warn("ItemGrant: keyword grant failed: " + ex.Message); }
            return false;
        }

        // Like GrantByKeyword but every keyword must appear in the name.
        internal static bool GrantByAllKeywords(ENT_Player player, string[] keywords, int count)
        {
            if (player == null || !Resolve() || keywords == null || keywords.Length == 0) return false;
            IList prefabs = VanillaAssets.Items();
            if (prefabs == null) return false;
            for (int i = 0; i < prefabs.Count; i++)
            {
                object p = prefabs[i];
                UnityEngine.Object uo = p as UnityEngine.Object;
                if (uo == null) continue;
                string n = uo.name.ToLowerInvariant();
                bool all = true;
                // Every keyword must be a substring of the lowercased name, and the first miss
                // rejects the prefab. The first prefab passing all of them is granted with no
                // further search, even if that grant fails.
                for (int k = 0; k < keywords.Length; k++) if (!n.Contains(keywords[k])) { all = false; break; }
                if (!all) continue;
                return GrantPrefab(player, p, count, uo.name);
            }
            WKLog.Warn("ItemGrant: no item name contains all of " + string.Join(",", keywords) + ".");
            return false;
        }

        private static bool GrantPrefab(ENT_Player player, object prefab, int count, string name)
        {
            try
            {
                if (_itemDataField == null)
                    _itemDataField = prefab.GetType().GetField("itemData", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // A prefab without itemData, or an inventory that cannot be fetched, ends the
                // grant as false with no log line; reflection errors land in the catch.
                object itemData = _itemDataField != null ? _itemDataField.GetValue(prefab) : null;
                if (itemData == null) return false;
                Inventory inv = ENT_Player.GetInventory();
                if (inv == null) return false;
                // Each copy is a separate call with the same itemData object, so count 3 means
                // three calls.
                for (int i = 0; i < count; i++) _addToInventory.Invoke(inv, new[] { itemData });
                WKLog.Info("ItemGrant: granted " + count + "x " + name + ".");
                return true;
            }
            catch (Exception ex) { WKLog.Warn("ItemGrant: grant failed: " + ex.Message); }
            return false;
        }

        // Looks the name up in the loaded item database: exact match first, then substring.
        internal static object FindPrefabInDatabase(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            IList prefabs = VanillaAssets.Items();
            if (prefabs == null) return null;
            string target = name.ToLowerInvariant();

            // Exact case-insensitive matches get a full pass before any substring match, so the
            // name "rope" picks "Rope" over an earlier "Rope_Long".
            for (int i = 0; i < prefabs.Count; i++)
            {
                object p = prefabs[i];
                UnityEngine.Object uo = p as UnityEngine.Object;
                if (uo != null && uo.name.ToLowerInvariant() == target) return p;
            }
            for (int i = 0; i < prefabs.Count; i++)
            {
                object p = prefabs[i];
                UnityEngine.Object uo = p as UnityEngine.Object;
                if (uo != null && uo.name.ToLowerInvariant().Contains(target)) return p;
            }
            return null;
        }

        internal static bool Grant(ENT_Player player, string baseName, string[] fallbacks)
        {
            if (player == null || !Resolve()) return false;
            // Builds the ordered try list: baseName "a" with fallbacks {"b","c"} gives
            // {"a","b","c"}.
            string[] names = new string[fallbacks.Length + 1];
            names[0] = baseName;
            Array.Copy(fallbacks, 0, names, 1, fallbacks.Length);

            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    object item = FindPrefabInDatabase(names[i]);
                    // The database lookup runs first; AssetService is only asked when the database
                    // finds nothing for this name.
                    if (item == null) item = AssetService.GetItem(names[i]);
                    if (item == null) continue;
                    // Each name grants a single copy; a failed grant or an exception moves on to
                    // the next name.
                    if (GrantPrefab(player, item, 1, names[i])) return true;
                }
                catch (Exception ex)
                {
                    WKLog.Warn("ItemGrant: " + names[i] + " failed: " + ex.Message);
                }
            }
            WKLog.Warn("ItemGrant: none of the candidate names resolved for " + baseName + ".");
            return false;
        }
    }
}
