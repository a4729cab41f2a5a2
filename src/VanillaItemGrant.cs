using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Starting items of the bindings that rely on them. The framework's item factory and
    // GrantForActive share one per-run record, so whichever comes first grants and the other
    // grants nothing; the audits trim the inventory back to what the record says was granted.
    internal static class VanillaItemGrant
    {
        // Binding id -> (catalogue item, count). A light against the dark; injectors reset the
        // Candle Queen countdown and give the speed to outrun the Face (3x) and the three chasers;
        // with the denizens unseen, Echo brings something to hit them with.
        private static readonly Dictionary<string, KeyValuePair<string, int>[]> Starting =
            new Dictionary<string, KeyValuePair<string, int>[]>
            {
                { "evrovia_face_to_face", new[] { new KeyValuePair<string, int>("Item_Injector", 1) } },
                { "evrovia_darkness", new[] { new KeyValuePair<string, int>("Item_Flashlight", 1) } },
                { "evrovia_echo", new[] { new KeyValuePair<string, int>("Item_Hammer", 1) } },
                { "evrovia_trinity", new[] { new KeyValuePair<string, int>("Item_Injector", 2) } },
                { "evrovia_candle_queen", new[] { new KeyValuePair<string, int>("Item_Injector", 2) } }
            };

        // Per run (per player): the bindings already served and the copies granted per item.
        private static readonly HashSet<string> Served = new HashSet<string>();
        private static readonly Dictionary<string, int> Granted = new Dictionary<string, int>();
        private static ENT_Player _runPlayer;

        // The HUD's one-line summary: held/granted per item.
        internal static string Status
        {
            get
            {
                // Unity's == is true for the destroyed player of an ended run.
                if (Granted.Count == 0 || _runPlayer == null) return "none granted";
                Inventory inv = ENT_Player.GetInventory();
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, int> g in Granted)
                    parts.Add(g.Key + " " + Math.Max(0, ItemAudit.Count(inv, g.Key)) + "/" + g.Value);
                return string.Join(", ", parts.ToArray());
            }
        }

        // Nothing to patch: the grants are driven by ItemGrantRunner, ItemGrantRetry, RuntimeEffects'
        // audits and the framework's item factory; the item rules are NewBindingEffects' and ItemFilterPatch's.
        internal static void Apply(Harmony harmony)
        {
        }

        internal static void Verify(ENT_Player player)
        {
            try
            {
                NewRun(player);
                Dictionary<string, int> expected = Expected();
                if (expected.Count == 0) return;
                Inventory inv = ENT_Player.GetInventory();
                List<string> granted = new List<string>();
                List<string> missing = new List<string>();
                foreach (KeyValuePair<string, int> e in expected)
                {
                    int held = Math.Max(0, ItemAudit.Count(inv, e.Key));
                    if (held > 0) granted.Add(Math.Min(held, e.Value) + "x " + e.Key);
                    if (held < e.Value) missing.Add((e.Value - held) + "x " + e.Key);
                }
                WKLog.Info("ItemGrant: verify: granted " + (granted.Count == 0 ? "none" : string.Join(", ", granted.ToArray())) +
                    "; missing " + (missing.Count == 0 ? "none" : string.Join(", ", missing.ToArray())) + ".");
            }
            catch (Exception ex) { WKLog.Warn("ItemGrant: verify failed: " + ex.Message); }
        }

        internal static void AuditAndFix(ENT_Player player)
        {
            try
            {
                NewRun(player);
                Inventory inv = ENT_Player.GetInventory();
                if (inv == null) return;
                foreach (KeyValuePair<string, int> g in Granted)
                {
                    int removed = ItemAudit.Trim(inv, g.Key, g.Value);
                    if (removed > 0) WKLog.Info("ItemGrant: audit removed " + removed + " extra " + g.Key + " (kept " + g.Value + ").");
                }
            }
            catch (Exception ex) { WKLog.Warn("ItemGrant: audit failed: " + ex.Message); }
        }

        internal static void GrantForActive(ENT_Player player)
        {
            if (player == null || ENT_Player.GetInventory() == null) return;
            NewRun(player);
            foreach (KeyValuePair<string, KeyValuePair<string, int>[]> s in Starting)
            {
                if (!BindingState.IsActive(s.Key) || !Served.Add(s.Key)) continue;
                for (int i = 0; i < s.Value.Length; i++)
                    for (int n = 0; n < s.Value[i].Value; n++)
                        if (ItemGrantService.Grant(player, s.Value[i].Key, new string[0])) Count(s.Value[i].Key, 1);
            }
        }

        // Null means the save data could not be read; callers treat it as nothing selected.
        internal static HashSet<string> ReadSelectedFromSave(object gamemode)
        {
            try
            {
                if (gamemode == null) return null;
                const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                MethodInfo getName = gamemode.GetType().GetMethod("GetGamemodeName", All, null, new Type[] { typeof(bool) }, null);
                string name = getName == null ? null : getName.Invoke(gamemode, new object[] { true }) as string;
                if (string.IsNullOrEmpty(name))
                {
                    FieldInfo nameField = gamemode.GetType().GetField("gamemodeName", All);
                    name = nameField == null ? null : nameField.GetValue(gamemode) as string;
                }
                Type statManager = AccessTools.TypeByName("StatManager");
                FieldInfo saveField = statManager == null ? null : statManager.GetField("saveData",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object save = saveField == null ? null : saveField.GetValue(null);
                MethodInfo getTrinkets = save == null ? null : save.GetType().GetMethod("GetGamemodeTrinkets", All);
                IEnumerable saved = getTrinkets == null || name == null ? null : getTrinkets.Invoke(save, new object[] { name }) as IEnumerable;
                if (saved == null) return null;
                HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object o in saved)
                {
                    string entry = o as string;
                    if (string.IsNullOrEmpty(entry)) continue;
                    result.Add(entry);
                    // A binding of this mod is saved by id or title: both are returned.
                    for (int i = 0; i < BindingDefs.All.Length; i++)
                    {
                        BindingDef d = BindingDefs.All[i];
                        if (string.Equals(d.Id, entry, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(d.Title, entry, StringComparison.OrdinalIgnoreCase))
                        {
                            result.Add(d.Id);
                            result.Add(d.Title);
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                WKLog.Warn("ItemGrant: save data unreadable: " + ex.Message);
                return null;
            }
        }

        // The item factory RegisterBinding takes; null grants nothing.
        internal static Func<List<Item>> FactoryFor(string id)
        {
            if (string.IsNullOrEmpty(id) || !Starting.ContainsKey(id)) return null;
            return () => Deliver(id);
        }

        // The factory's body: the binding's items, unless GrantForActive already served it this run.
        private static List<Item> Deliver(string id)
        {
            List<Item> items = new List<Item>();
            try
            {
                NewRun(ENT_Player.GetPlayer());
                if (!Served.Add(id)) return items;
                KeyValuePair<string, int>[] set = Starting[id];
                for (int i = 0; i < set.Length; i++)
                {
                    Item_Object prefab = ItemGrantService.FindPrefabInDatabase(set[i].Key) as Item_Object;
                    if (prefab == null || prefab.itemData == null) continue;
                    for (int n = 0; n < set[i].Value; n++) items.Add(prefab.itemData);
                    Count(set[i].Key, set[i].Value);
                }
                WKLog.Info("ItemGrant: factory of " + id + " yields " + items.Count + " item(s).");
            }
            catch (Exception ex) { WKLog.Warn("ItemGrant: factory of " + id + " failed: " + ex.Message); }
            return items;
        }

        private static Dictionary<string, int> Expected()
        {
            Dictionary<string, int> expected = new Dictionary<string, int>();
            foreach (KeyValuePair<string, KeyValuePair<string, int>[]> s in Starting)
            {
                if (!BindingState.IsActive(s.Key)) continue;
                for (int i = 0; i < s.Value.Length; i++)
                {
                    int have;
                    expected.TryGetValue(s.Value[i].Key, out have);
                    expected[s.Value[i].Key] = have + s.Value[i].Value;
                }
            }
            return expected;
        }

        private static void Count(string item, int n)
        {
            int have;
            Granted.TryGetValue(item, out have);
            Granted[item] = have + n;
        }

        // A new player means a new run: the record starts empty.
        private static void NewRun(ENT_Player player)
        {
            if (ReferenceEquals(player, _runPlayer)) return;
            _runPlayer = player;
            Served.Clear();
            Granted.Clear();
        }
    }
}
