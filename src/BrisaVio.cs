/*
 * Adds an in-game status panel, Harmony postfixes on item use and item spawn, reflection-based
 * inventory counting and trimming, and two per-frame components that repeat item grants after a
 * run starts. HudOverlay polls keys every frame and rebuilds cached text four times a second;
 * OnGUI draws that text, the omen overlay and the RunTimers values. InjectorPatch.Apply and
 * ItemFilterPatch.Apply must be called with a Harmony instance before their postfixes run, and
 * each postfix checks BindingState to choose its action. ItemAudit reads inventory fields by name,
 * and a container whose field is absent is skipped. ItemGrantRetry and ItemGrantRunner stay idle
 * until Begin, then act on unscaled time until they finish or End is called.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // On-screen panel listing the active bindings, player vitals and run timers; F7 toggles it.
    internal class HudOverlay : MonoBehaviour
    {
        /// <summary>
        /// Starts true so the panel shows from the first frame. F7 flips it, and a drawing
        /// exception forces it to false.
        /// </summary>
        private bool _visible = true;
        /// <summary>
        /// GUI.skin can only be used inside OnGUI, so both styles are built on the first draw. A
        /// null _label marks them as not yet built.
        /// </summary>
        private GUIStyle _label;
        private GUIStyle _small;

        /// <summary>
        /// Cached player. When it is null, a new search happens at most once per second, as gated
        /// by _nextPlayerSearch.
        /// </summary>
        private ENT_Player _player;
        private float _nextPlayerSearch;

        /// <summary>
        /// Reused across refreshes to avoid allocating. OnGUI takes the panel height from its
        /// Count, so it must match the text built alongside it.
        /// </summary>
        private readonly System.Collections.Generic.List<BindingDef> _activeDefs =
            new System.Collections.Generic.List<BindingDef>();
        /// <summary>
        /// Built in RefreshHudText so OnGUI, which Unity may call several times per frame, does no
        /// string concatenation or reflection itself.
        /// </summary>
        private string _effectsText = string.Empty;
        private string _activeText = string.Empty;
        private string _itemsText = string.Empty;
        private string _vitalsText = string.Empty;
        private string _vitalsText2 = string.Empty;
        private float _nextHudRefresh;

        void Update()
        {
            try
            {
                if (Input.GetKeyDown(KeyCode.F7)) _visible = !_visible;
                // F9 writes a status dump to the log whether or not the panel is visible.
                if (Input.GetKeyDown(KeyCode.F9))
                {
                    WKLog.Info("=== Evrovia status ===");
                    WKLog.Info("Selected bindings: " + BindingState.Describe() + ".");
                    SpawnAudit.LogPools();
                    BuffAudit.LogRunBuffs(ENT_Player.GetPlayer());
                }
                // Uses unscaled time so the text keeps refreshing when timeScale is 0. For
                // example, a refresh at 10.0 s schedules the next one for 10.25 s. A hidden panel
                // skips refreshes entirely.
                if (_visible && Time.unscaledTime >= _nextHudRefresh)
                {
                    _nextHudRefresh = Time.unscaledTime + 0.25f;
                    // Any exception here is swallowed by the surrounding catch, so the panel keeps
                    // its previous text.
                    RefreshHudText();
                }
            }
            catch { }
        }

        private void RefreshHudText()
        {
            // Keeps active bindings in BindingDefs.All order, which is also the row order drawn in
            // OnGUI.
            _activeDefs.Clear();
            for (int i = 0; i < BindingDefs.All.Length; i++)
                if (BindingState.IsActive(BindingDefs.All[i].Id))
                    _activeDefs.Add(BindingDefs.All[i]);

            int count = _activeDefs.Count;
            _effectsText = "effects: " + Status.CountFull() + " done, " + Status.CountPartial() + " partial, of " + BindingDefs.All.Length;
            _activeText = "active: " + (count == 0 ? "none" : BindingState.Describe());
            _itemsText = "items: " + VanillaItemGrant.Status;

            // May return null for up to a second after a failed search, even if a player has
            // spawned since.
            ENT_Player player = GetPlayer();
            if (player == null)
            {
                _vitalsText = "player: not spawned (menu)";
                _vitalsText2 = string.Empty;
            }
            else
            {
                // Each value is read by reflection on every refresh. A field that is missing or
                // not a float shows as "?".
                _vitalsText = "speed " + Read(player, "speed") + "  sprint " + Read(player, "sprintSpeed") +
                              "  jump " + Read(player, "jumpHeight");
                _vitalsText2 = "gravity " + Read(player, "gravity") + "  health " +
                               Read(player, "health") + "/" + Read(player, "maxHealth") +
                               "  timescale " + Time.timeScale.ToString("0.00");
            }
        }

        void LateUpdate() { }

        void OnGUI()
        {
            DrawOmen();    // the omen covers the whole screen (hidden or not)
            if (!_visible) return;
            try
            {
                // Lazy style setup, run only once because _label stays non-null afterwards.
                if (_label == null)
                {
                    _label = new GUIStyle(GUI.skin.label);
                    _label.fontSize = 15;
                    _label.normal.textColor = Color.white;
                    _small = new GUIStyle(GUI.skin.label);
                    _small.fontSize = 12;
                    _small.normal.textColor = new Color(0.85f, 0.9f, 1f);
                }
                int count = _activeDefs.Count;
                float width = 430f;
                // Height is a 100 px header, 32 px per active binding and 96 px for the vitals,
                // timers and footer. With 3 active bindings it is 100 + 96 + 96 = 292.
                float height = 100f + count * 32f + 96f;
                GUI.Box(new Rect(12f, 12f, width, height), GUIContent.none);

                GUI.Label(new Rect(24f, 18f, width - 24f, 22f), "hell²  [F7]", _label);
                GUI.Label(new Rect(24f, 40f, width - 24f, 20f), _effectsText, _small);
                GUI.Label(new Rect(24f, 58f, width - 24f, 20f), _activeText, _small);
                GUI.Label(new Rect(24f, 76f, width - 24f, 20f), _itemsText, _small);

                // Rows start below the four header labels, which sit at y 18, 40, 58 and 76.
                float y = 104f;
                for (int i = 0; i < _activeDefs.Count; i++)
                {
                    BindingDef d = _activeDefs[i];
                    Sprite sprite;
                    // The icon is optional, but the title always starts at x 58, so rows with and
                    // without icons line up.
                    if (BrisaVioPlugin.IconSprites.TryGetValue(d.Id, out sprite) && sprite != null)
                        GUI.DrawTexture(new Rect(24f, y, 26f, 26f), sprite.texture, ScaleMode.ScaleToFit, true);
                    GUI.Label(new Rect(58f, y + 2f, width - 70f, 22f), d.Title + "  " + Status.Mark(d.Id), _label);
                    y += 32f;
                }

                // Looked up again here rather than cached from the refresh. The vitals strings can
                // therefore lag the player state by up to 0.25 s.
                ENT_Player player = GetPlayer();
                y += 4f;
                if (player == null)
                {
                    GUI.Label(new Rect(24f, y, width - 24f, 20f), "player: not spawned (menu)", _small);
                    y += 18f;
                }
                else
                {
                    GUI.Label(new Rect(24f, y, width - 24f, 20f), _vitalsText, _small);
                    y += 18f;
                    GUI.Label(new Rect(24f, y, width - 24f, 20f), _vitalsText2, _small);
                    y += 18f;
                }
                // Each timer line appears only while its condition holds and pushes the following
                // lines down by 18 px.
                RunTimers timers = RunTimers.Instance;
                if (timers != null)
                {
                    if (timers.WaitingForLoad)
                    {
                        GUI.Label(new Rect(24f, y, width - 24f, 20f), "countdown: waiting for level load...", _small);
                        y += 18f;
                    }
                    if (timers.Draining)
                    {
                        GUI.Label(new Rect(24f, y, width - 24f, 20f), "bleeding: -1 hp/s (until death or reset)", _small);
                        y += 18f;
                    }
                    // A timer at or below zero is hidden rather than shown as 00:00.
                    if (timers.DeathTimer > 0f)
                    {
                        GUI.Label(new Rect(24f, y, width - 24f, 20f),
                            "The Day We Died: " + Clock(timers.DeathTimer), _small);
                        y += 18f;
                    }
                    if (timers.CandleTimer > 0f)
                    {
                        GUI.Label(new Rect(24f, y, width - 24f, 20f),
                            "Candle Queen: " + Clock(timers.CandleTimer), _small);
                        y += 18f;
                    }
                }
                GUI.Label(new Rect(24f, y, width - 24f, 20f), "F7 hides this panel", _small);
            }
            catch (Exception ex)
            {
                // Hiding the panel after a failure stops the same error from being logged on every
                // OnGUI call. F7 shows it again.
                WKLog.Warn("HUD error: " + ex.Message);
                _visible = false;
            }
        }

        // Violet Orb omen: its texture stretched across the screen, faded by the omen strength.
        private static void DrawOmen()
        {
            try
            {
                VioletOrb orb = VioletOrb.Instance;
                // Returns early when there is no orb, no texture, or a near-zero strength, so no
                // invisible full-screen draw is issued.
                if (orb == null || orb.OmenTexture == null || orb.Omen <= 0.01f) return;
                Color before = GUI.color;
                // Alpha scales to at most 0.55 at full strength. For example, an Omen of 0.5 gives
                // an alpha of 0.275.
                GUI.color = new Color(1f, 1f, 1f, orb.Omen * 0.55f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), orb.OmenTexture, ScaleMode.StretchToFill, true);
                // Restores the previous tint so the panel drawn after this is not faded.
                GUI.color = before;
            }
            catch { }
        }

        private static void DrawDarkness() { }

        private static string Clock(float seconds)
        {
            // Rounds up so a partial second still shows. For example, 125.3 s becomes 126, shown
            // as "02:06", and 0.2 s shows as "00:01". Negative input clamps to "00:00".
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int minutes = total / 60;
            // "00" pads to at least two digits, so 100 minutes or more prints three digits.
            return minutes.ToString("00") + ":" + (total % 60).ToString("00");
        }

        /// <summary>
        /// ENT_Player is found with FindObjectOfType, so this null check uses Unity's overloaded
        /// equality. A destroyed player counts as null and triggers a new search.
        /// </summary>
        private ENT_Player GetPlayer()
        {
            if (_player != null) return _player;
            if (Time.unscaledTime < _nextPlayerSearch) return null;
            // Set before searching, so a failed or throwing search still waits a full second
            // before the next try.
            _nextPlayerSearch = Time.unscaledTime + 1f;
            try { _player = UnityEngine.Object.FindObjectOfType<ENT_Player>(); }
            catch { _player = null; }
            return _player;
        }

        private static string Read(ENT_Player player, string fieldName)
        {
            try
            {
                FieldInfo field = FindField(typeof(ENT_Player), fieldName);
                // A field of another type, such as an int, returns "?" instead of failing the
                // cast.
                if (field == null || field.FieldType != typeof(float)) return "?";
                return ((float)field.GetValue(player)).ToString("0.###");
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Walks up the base types with DeclaredOnly because GetField on a derived type does not
        /// return private fields declared in a base class. The first match, nearest the given type,
        /// wins.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                               BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }
    }

    // After an injector is used: notifies the run timers and, with Infected active,
    // clears the infection buffs.
    internal static class InjectorPatch
    {
        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Resolves the method from a "Type:Method" string, so a missing type or method
                // gives null rather than an exception.
                MethodInfo target = AccessTools.Method("HandItem_Buff:Use");
                if (target == null) { WKLog.Warn("Injector: HandItem_Buff.Use not found."); return; }

                // The postfix is found by its name string, so renaming AfterUse makes this lookup
                // return null and the Patch call fail into the catch below.
                MethodInfo after = typeof(InjectorPatch).GetMethod("AfterUse",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("Injector: patched HandItem_Buff.Use.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Injector patch failed: " + ex.Message);
            }
        }

        // Removes each known infection buff id from the player; other buffs are left alone.
        private static void ClearInfections()
        {
            // Removal is attempted for every id whether or not the player has that buff.
            string[] suspects = { "poisoned", "poisonDamage", "poisonStaminaDamage", "poisonDropHands",
                                  "poisonTimer", "intoxication", "gooped", "gooped_screen" };
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null) return;
            // Counts ids tried, not buffs actually removed, so the log always reports the length
            // of the suspects list.
            int attempted = 0;
            for (int i = 0; i < suspects.Length; i++)
            {
                BuffService.Remove(player, suspects[i]);
                attempted++;
            }
            WKLog.Info("Infected: injector cleared " + attempted + " infection buff id(s).");
        }

        /// <summary>
        /// Harmony fills __instance with the object whose Use just ran.
        /// </summary>
        private static void AfterUse(object __instance)
        {
            try
            {
                Component component = __instance as Component;
                if (component == null) return;
                string name = component.gameObject.name;
                // Only objects whose GameObject name contains "injector", case-insensitively, go
                // on. Other buff items return here.
                if (name == null || !name.ToLowerInvariant().Contains("injector")) return;

                // The timer notification and the infection clear are independent. Either runs
                // without the other.
                if (RunTimers.Instance != null) RunTimers.Instance.OnInjectorUsed();
                if (BindingState.IsActive("evrovia_infected")) ClearInfections();
            }
            catch (Exception ex)
            {
                WKLog.Warn("Injector effect failed: " + ex.Message);
            }
        }
    }

    // Counts and trims items by name across the bag, the hands and the pouches.
    internal static class ItemAudit
    {
        /// <summary>
        /// Returns -1 for a null inventory or an empty name, which callers can tell apart from zero
        /// found. The total covers the bag, each hand's held item and each pouch's contents.
        /// </summary>
        internal static int Count(Inventory inventory, string itemName)
        {
            if (inventory == null || string.IsNullOrEmpty(itemName)) return -1;
            int count = 0;
            System.Collections.IList bag = ReadList(inventory, "bagItems");
            if (bag != null) foreach (object o in bag) if (Matches(o, itemName)) count++;
            Array hands = ReadArray(inventory, "itemHands");
            if (hands != null) for (int i = 0; i < hands.Length; i++)
            {
                object hand = hands.GetValue(i);
                if (hand == null) continue;
                // GetField without binding flags finds only public instance fields, so a hand type
                // must expose currentItem publicly to be counted.
                FieldInfo field = hand.GetType().GetField("currentItem");
                if (field != null && Matches(field.GetValue(hand), itemName)) count++;
            }
            System.Collections.IList pouches = ReadList(inventory, "pouches");
            if (pouches != null) foreach (object pouch in pouches)
            {
                if (pouch == null) continue;
                // Like currentItem, pouchItems must be a public instance field to be seen.
                FieldInfo field = pouch.GetType().GetField("pouchItems");
                System.Collections.IList items = field == null ? null : field.GetValue(pouch) as System.Collections.IList;
                if (items != null) foreach (object o in items) if (Matches(o, itemName)) count++;
            }
            return count;
        }

        /// <summary>
        /// Non-Item objects never match. Exact case-insensitive names are checked first, then
        /// normalized names, then containment.
        /// </summary>
        internal static bool Matches(object item, string itemName)
        {
            Item data = item as Item;
            if (data == null) return false;
            if (NameMatches(data.itemName, itemName) || NameMatches(data.prefabName, itemName)) return true;

            string dataItem = Normalize(data.itemName);
            string dataPrefab = Normalize(data.prefabName);
            string query = Normalize(itemName);
            // For example, a prefabName of "Piton_Item(Clone)" normalizes to "Piton Item" and
            // matches a query of "piton item".
            if (NameMatches(dataItem, query) || NameMatches(dataPrefab, query)) return true;

            // Prefab and live item names may differ in underscores, clone suffixes or spacing,
            // so also accept containment in either direction.
            return Contains(dataItem, query) || Contains(dataPrefab, query) ||
                Contains(query, dataItem) || Contains(query, dataPrefab);
        }

        /// <summary>
        /// Null or empty input comes back unchanged. Only the exact spellings "(clone)" and
        /// "(Clone)" are stripped. For example, "Rope__Coil (Clone)" becomes "Rope  Coil", then
        /// "Rope Coil" after the doubled spaces collapse.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            string normalized = value.Replace("(clone)", string.Empty).Replace("(Clone)", string.Empty)
                .Replace("_", " ").Trim();
            while (normalized.Contains("  ")) normalized = normalized.Replace("  ", " ");
            return normalized;
        }

        /// <summary>
        /// A log-friendly listing that uses prefabName when itemName is empty. Entries that are not
        /// Items are skipped and not counted.
        /// </summary>
        internal static string DescribeBag(Inventory inventory)
        {
            System.Collections.IList bag = inventory == null ? null : ReadList(inventory, "bagItems");
            if (bag == null) return "<no bag>";
            var sb = new System.Text.StringBuilder();
            int count = 0;
            foreach (object o in bag)
            {
                Item item = o as Item;
                if (item == null) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(string.IsNullOrEmpty(item.itemName) ? item.prefabName : item.itemName);
                count++;
            }
            return count + " item(s): " + sb;
        }

        /// <summary>
        /// Empty or null on either side never matches, so two missing names are not treated as
        /// equal.
        /// </summary>
        private static bool NameMatches(string left, string right)
        {
            return !string.IsNullOrEmpty(left) && !string.IsNullOrEmpty(right) &&
                string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(string left, string right)
        {
            return !string.IsNullOrEmpty(left) && !string.IsNullOrEmpty(right) &&
                left.IndexOf(right, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Removes copies beyond the expected count from the bag, then the hands, then the pouches,
        // and returns how many were removed. Hand containers may hold placeholders; only clear real Items.
        internal static int Trim(Inventory inventory, string itemName, int expected)
        {
            // Matching and Count both follow Matches, so containment can trim items whose names
            // merely include the query.
            if (inventory == null) return 0;
            int removed = 0;
            // For an empty name, Count returns -1, which is at or below any non-negative expected,
            // so nothing is removed.
            int left = Count(inventory, itemName);
            if (left <= expected) return 0;

            System.Collections.IList bag = ReadList(inventory, "bagItems");
            // Walks backwards so that if the clear call shortens the list, the indices of entries
            // not yet visited stay valid.
            if (bag != null) for (int i = bag.Count - 1; i >= 0 && left > expected; i--)
            {
                Item item = bag[i] as Item;
                if (item == null || !Matches(item, itemName)) continue;
                try
                {
                    MethodInfo method = typeof(Inventory).GetMethod("ClearItemFromInventory",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // If the method cannot be found, the function returns at once and the hands
                    // and pouches are not tried.
                    if (method == null) return removed;
                    // left and removed change only when Invoke succeeds. An exception skips to the
                    // next entry.
                    method.Invoke(inventory, new object[] { item });
                    left--;
                    removed++;
                }
                catch { }
            }

            Array hands = ReadArray(inventory, "itemHands");
            if (hands != null && left > expected)
            {
                // Looked up once. If it is missing, the loop still scans but removes nothing from
                // the hands.
                MethodInfo method = typeof(Inventory).GetMethod("ClearItemFromHand",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < hands.Length && left > expected; i++)
                {
                    object hand = hands.GetValue(i);
                    if (hand == null) continue;
                    FieldInfo field = hand.GetType().GetField("currentItem");
                    Item item = field == null ? null : field.GetValue(hand) as Item;
                    if (item == null || !Matches(item, itemName)) continue;
                    try
                    {
                        if (method != null)
                        {
                            method.Invoke(inventory, new object[] { item });
                            left--;
                            removed++;
                        }
                    }
                    catch { }
                }
            }

            System.Collections.IList pouches = ReadList(inventory, "pouches");
            if (pouches != null && left > expected)
            {
                foreach (object pouch in pouches)
                {
                    // Uses continue rather than break, so remaining pouches are still walked once
                    // the count is reached, without changing them.
                    if (pouch == null || left <= expected) continue;
                    FieldInfo field = pouch.GetType().GetField("pouchItems");
                    System.Collections.IList items = field == null ? null : field.GetValue(pouch) as System.Collections.IList;
                    if (items == null) continue;
                    for (int i = items.Count - 1; i >= 0 && left > expected; i--)
                    {
                        if (Matches(items[i], itemName))
                        {
                            // Pouch entries are removed straight from the list, with no inventory
                            // method involved.
                            items.RemoveAt(i);
                            left--;
                            removed++;
                        }
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// Includes non-public fields. A field whose value is not an IList yields null and the
        /// container is skipped.
        /// </summary>
        private static System.Collections.IList ReadList(object target, string name)
        {
            FieldInfo field = target.GetType().GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : field.GetValue(target) as System.Collections.IList;
        }

        /// <summary>
        /// Same as ReadList, but for fields holding an array.
        /// </summary>
        private static Array ReadArray(object target, string name)
        {
            FieldInfo field = target.GetType().GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : field.GetValue(target) as Array;
        }
    }

    // Filters spawned world items for the active bindings: removes grubs, replaces items
    // with pitons, and removes weapons and tools.
    internal static class ItemFilterPatch
    {
        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Item_Object.Start is patched (Awake fallback).
                MethodInfo target = AccessTools.Method("Item_Object:Start") ??
                                    AccessTools.Method("Item_Object:Awake");
                if (target == null) { WKLog.Warn("ItemFilter: Item_Object.Start/Awake not found."); return; }

                MethodInfo after = typeof(ItemFilterPatch).GetMethod("AfterSpawn",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("ItemFilter: patched " + target.DeclaringType.FullName + "." + target.Name);
            }
            catch (Exception ex)
            {
                WKLog.Warn("ItemFilter patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The rules run in order: grubs, then pitons, then pacifism. Each one destroys the object
        /// and returns, so at most one applies per item.
        /// </summary>
        private static void AfterSpawn(object __instance)
        {
            try
            {
                Component component = __instance as Component;
                if (component == null) return;
                object data = ReadField(__instance, "itemData");
                if (data == null) return;
                string name = ReadString(data, "itemName");
                string tags = JoinTags(ReadField(data, "itemTags"));
                // A missing name becomes an empty string, so none of the substring checks match
                // it.
                string lowerName = name == null ? string.Empty : name.ToLowerInvariant();

                if (BindingState.IsActive("evrovia_no_grubs"))
                {
                    // Matches any name containing "grub" or "slug", case-insensitively.
                    if (lowerName.Contains("grub") || lowerName.Contains("slug"))
                    {
                        WKLog.Info("No Grubs: removed " + name);
                        // KillFor is called before every Destroy in this method.
                        TweenSafety.KillFor(component.gameObject);
                        UnityEngine.Object.Destroy(component.gameObject);
                        return;
                    }
                }

                // Exemption is checked against both the item name and the GameObject name.
                if (BindingState.IsActive("evrovia_only_piton") &&
                    !PitonReplacement.IsExempt(name, component.gameObject.name))
                {
                    // Replace the world item in place with a piton.
                    WKLog.Info("Only Piton: replacing " + component.gameObject.name + " with a piton.");
                    // The piton takes the original's position, rotation and parent before the
                    // original is destroyed.
                    PitonReplacement.ReplaceAt(component.transform.position, component.transform.rotation,
                        component.transform.parent);
                    TweenSafety.KillFor(component.gameObject);
                    UnityEngine.Object.Destroy(component.gameObject);
                    return;
                }

                // Weapons and tools are judged by name alone: any item name containing "hammer" or
                // "gun" qualifies.
                if (BindingState.IsActive("evrovia_pacifism") && IsWeaponOrTool(data, name, tags))
                {
                    WKLog.Info("Pacifism: removed " + name);
                    TweenSafety.KillFor(component.gameObject);
                    UnityEngine.Object.Destroy(component.gameObject);
                    return;
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("ItemFilter failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True when either the name or the joined tag string contains "trinket",
        /// case-insensitively.
        /// </summary>
        private static bool IsTrinket(string name, string tags)
        {
            string lowerName = string.IsNullOrEmpty(name) ? string.Empty : name.ToLowerInvariant();
            string lowerTags = string.IsNullOrEmpty(tags) ? string.Empty : tags.ToLowerInvariant();
            return lowerName.Contains("trinket") || lowerTags.Contains("trinket");
        }

        /// <summary>
        /// True only for names containing "roach" together with "gold", "platinum" or "ruby".
        /// </summary>
        private static bool IsPreciousRoach(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            if (!lower.Contains("roach")) return false;
            return lower.Contains("gold") || lower.Contains("platinum") || lower.Contains("ruby");
        }

        private static bool IsWeaponOrTool(object data, string name, string tags)
        {
            string lowerName = name == null ? string.Empty : name.ToLowerInvariant();
            return lowerName.Contains("hammer") || lowerName.Contains("gun");
        }

        /// <summary>
        /// Each non-null tag is followed by one space, so the result has a trailing space. A
        /// non-enumerable value gives an empty string, while a string value would be split into its
        /// characters.
        /// </summary>
        private static string JoinTags(object tags)
        {
            System.Collections.IEnumerable enumerable = tags as System.Collections.IEnumerable;
            if (enumerable == null) return string.Empty;
            var sb = new System.Text.StringBuilder();
            foreach (object tag in enumerable)
            {
                if (tag != null)
                {
                    sb.Append(tag.ToString());
                    sb.Append(' ');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the field is absent as well as when its value is null.
        /// </summary>
        private static object ReadField(object target, string name)
        {
            FieldInfo field = target.GetType().GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : field.GetValue(target);
        }

        /// <summary>
        /// A non-string value also returns null.
        /// </summary>
        private static string ReadString(object target, string name)
        {
            return ReadField(target, name) as string;
        }
    }

    // A few delayed audit-and-grant checks after a run starts, followed by one late audit.
    internal class ItemGrantRetry : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently woken instance is the one reachable here.
        /// </summary>
        internal static ItemGrantRetry Instance;

        private ENT_Player _player;
        private float _next;
        private int _attempts;
        private bool _done;
        private bool _finalDone;
        private float _finalAuditAt;

        void Awake() { Instance = this; }

        /// <summary>
        /// Resets all state and verifies the grant at once. With _next at 0, the first timed check
        /// runs on the next Update.
        /// </summary>
        internal void Begin(ENT_Player player)
        {
            _player = player;
            _next = 0f;
            _attempts = 0;
            _done = false;
            _finalDone = false;
            _finalAuditAt = 0f;
            VanillaItemGrant.Verify(player);
        }

        /// <summary>
        /// Clearing the player also cancels the late audit, which needs a non-null player.
        /// </summary>
        internal void End()
        {
            _player = null;
            _done = true;
        }

        /// <summary>
        /// With Begin at time t, checks run near t, t+3 and t+6 s. The first and third also audit,
        /// and every check grants. The late audit follows 20 s after the third, around t+26 s.
        /// </summary>
        void Update()
        {
            if (_done || _player == null)
            {
                // One late audit once its scheduled time has passed.
                if (_done && !_finalDone && _player != null && Time.unscaledTime >= _finalAuditAt)
                {
                    _finalDone = true;
                    try { VanillaItemGrant.AuditAndFix(_player); }
                    catch { }
                }
                return;
            }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 3.0f;
            _attempts++;
            try
            {
                if (_attempts == 1 || _attempts == 3)
                    VanillaItemGrant.AuditAndFix(_player);
                VanillaItemGrant.GrantForActive(_player);
                if (_attempts >= 3)
                {
                    _done = true;
                    _finalAuditAt = Time.unscaledTime + 20f;
                    WKLog.Info("ItemGrant: audit finished after " + _attempts +
                        " check(s); one late audit scheduled.");
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("ItemGrant retry failed: " + ex.Message);
                // _finalAuditAt is still 0 from Begin here, so the late audit runs on the next
                // frame.
                _done = true;
            }
        }
    }

    /// <summary>
    /// Calls Effects.GrantItemsNow every 1.5 s of unscaled time, starting 1.5 s after Begin. It
    /// stops when that call returns true, after 20 attempts (about 30 s), on an exception, or when
    /// End is called. Instance is set in Awake, so the last instance woken is the one used.
    /// </summary>
    internal class ItemGrantRunner : MonoBehaviour
    {
        internal static ItemGrantRunner Instance;
        private ENT_Player _player;
        private float _next;
        private int _attempts;
        private bool _done;
        void Awake() { Instance = this; }
        internal void Begin(ENT_Player player)
        {
            _player = player;
            _next = Time.unscaledTime + 1.5f;
            _attempts = 0;
            _done = false;
        }

        internal void End()
        {
            _player = null;
            _done = true;
        }

        void Update()
        {
            // _next is set before the attempt, so a slow or failing attempt still waits the full
            // interval.
            if (_done || _player == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1.5f;
            _attempts++;
            try
            {
                if (Effects.GrantItemsNow(_player))
                {
                    _done = true;
                    WKLog.Info("ItemGrant: starting items granted on attempt " + _attempts + ".");
                }
                else if (_attempts >= 20)
                {
                    _done = true;
                    WKLog.Warn("ItemGrant: gave up after " + _attempts + " attempts (inventory never ready).");
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("ItemGrant runner failed: " + ex.Message);
                _done = true;
            }
        }
    }
}
