/*
 * Makes items look like other items from the same fixed group, and for some groups act like them,
 * then undoes the item-data part when the effect ends. On Begin, PreloadAllGroups indexes the item
 * database by normalized Key into one prefab list per row of Groups. SwapItemData then records
 * each member's pristine visuals and deals them out by a derangement, keeping originals that End
 * or ResetRun write back through RestoreItemData. While active, Update runs two scene passes that
 * re-skin world items and denizens with each other's first-seen sprites, textures, meshes and
 * colliders. The static entry points RandomizePickup, RandomizeHeld, RandomizeInstance,
 * RandomizeItem, RandomHandAssetFor and RandomSpriteFor apply one donor to one item on demand,
 * using the same index, pristine snapshots and donor history. End clears only Originals; the group
 * index, Pristine, Snapshots, fingerprints and donor histories are static and stay filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaVio
{
    // "Delusions": items are randomly given the visuals of other items of the
    // same group. Items are only ever swapped with members of their own group.
    internal class DelusionsEffect : MonoBehaviour
    {
        /// <summary>
        /// Swap rows by configured name. Each name is normalized with Key before any lookup, so
        /// "trinket_helmet" is matched as "helmet", and prefixed or "(Clone)" names from the game
        /// still hit. A row's index is its group number in logs ("g3:5") and in the per-group
        /// caches below. The roach, floppy, trinket and piton checks look for specific names in a
        /// row, so renaming or removing those names changes how that row is treated.
        /// </summary>
        private static readonly string[][] Groups = new string[][]
        {
            new string[] { "roach_gold", "roach_lemon", "roach_platinum", "roach_flying_ruby" },
            new string[] { "roach_platinum_navmesh", "roach_gold_navmesh" },
            new string[] { "rebarrope_holiday", "rebarrope", "rebar_holiday", "rebar_explosive", "rebar_bone", "rebar", "artifact_rebar_return" },
            new string[] { "artifact_evaglove", "artifact_rapier", "artifact_remote", "artifact_translocator", "artifact_timepiece" },
            new string[] { "blinkeye", "blinkeye_marionette" },
            new string[] { "beans", "beans_periphery", "candycauldron", "cocoa_full", "milk", "wine" },
            new string[] { "bandage", "rhostone", "food_cookie", "food_bar", "food_fruit", "food_meat", "injector", "inoculator", "pillbottle" },
            new string[] { "handgun", "handgun_debug", "flaregun", "cryogun" },
            new string[] { "sluggrub_christmas", "sluggrub_sam", "sluggrub" },
            new string[] { "10mm_ammo", "flaregun_ammo" },
            new string[] { "floppy_t1", "floppy_lost", "floppy_t1_notes", "floppy_t1_randomitem", "floppy_t2", "floppy_t3", "floppy_variant" },
            new string[] { "trinket_base", "trinket_beta", "trinket_calmingbuddy", "trinket_chalk", "trinket_carabiner", "trinket_climbingshoes", "trinket_employeeid", "trinket_headlamp", "trinket_helmet", "trinket_massdamper", "trinket_moonrock", "trinket_nugget", "trinket_photoofhome", "temp" },
            new string[] { "candycauldron_empty", "beans_eaten", "cocoa_empty", "milk_empty", "wine_empty" },
            new string[] { "grapplepiton", "piton", "piton_holiday", "autopiton" },
        };

        /// <summary>
        /// Item-data visuals as they were before SwapItemData first touched each Item, keyed by the
        /// Item object. RestoreItemData writes them back and empties the map. A non-empty map is
        /// what stops SwapItemData from running a second time in the same run.
        /// </summary>
        private static readonly Dictionary<Item, ItemVisual> Originals = new Dictionary<Item, ItemVisual>();
        /// <summary>
        /// Unswapped visuals per normalized key, compared case-insensitively and refilled by
        /// CapturePristineVisuals at the start of each swap. ApplyDonorToItem and RandomizePickup
        /// read donor looks from here. That way they get a member's own look even after
        /// SwapItemData has put another member's visuals into that member's item data.
        /// </summary>
        private static readonly Dictionary<string, ItemVisual> Pristine =
            new Dictionary<string, ItemVisual>(StringComparer.OrdinalIgnoreCase);

        // Snapshot of an Item's swappable visual fields.
        private class ItemVisual
        {
            /// <summary>
            /// Any of these can be null: Snapshot leaves a field null when the Item holds no such
            /// value or when the reflected field was not found on Item.
            /// </summary>
            internal Sprite Sprite;
            internal Item_Object Asset;
            internal HandItem HandItem;
            internal Item_Object Drop;
        }

        /// <summary>
        /// Returns an empty snapshot rather than null for a null item, so callers can store it and
        /// compare against it without a null check. The three non-sprite values are read by
        /// reflection and cast; a value of another type becomes null.
        /// </summary>
        private static ItemVisual Snapshot(Item item)
        {
            ItemVisual v = new ItemVisual();
            if (item == null) return v;
            v.Sprite = item.normalSprite;
            v.Asset = AssetField == null ? null : AssetField.GetValue(item) as Item_Object;
            v.HandItem = HandField == null ? null : HandField.GetValue(item) as HandItem;
            v.Drop = DropField == null ? null : DropField.GetValue(item) as Item_Object;
            return v;
        }

        /// <summary>
        /// Finds an instance field of Item by name, public or not. It returns null when no such
        /// field exists, and every reader and writer below checks for that null first.
        /// </summary>
        private static FieldInfo FieldOf(string name)
        {
            return typeof(Item).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Resolved once, when the class is initialized. When one of these is null, that part of a
        /// snapshot, swap or restore is skipped instead of failing.
        /// </summary>
        private static readonly FieldInfo AssetField = FieldOf("itemAsset");
        private static readonly FieldInfo WorthField = FieldOf("worth");
        private static readonly FieldInfo HandField = FieldOf("handItemAsset");
        private static readonly FieldInfo DropField = FieldOf("dropObject");

        /// <summary>
        /// Works row by row. It takes the row's prefabs from the index, keeps one Item per
        /// normalized key and builds a derangement over them. It snapshots every member, then gives
        /// each member the first donor that Assign reports as a visible change, starting at the
        /// member's derangement slot and stepping on cyclically. Example: members [a,b,c] with perm
        /// [2,0,1]; a tries c first, skips itself, then tries b.
        /// </summary>
        internal static void SwapItemData()
        {
            // Once a run: the StartFreshGamemode prefix may have swapped already, and a second
            // swap would undo the first. The pristine visuals are taken before the first swap.
            if (Originals.Count > 0) return;
            // Must run before any Assign below. Pickup and held-item code later read each donor's
            // own look from the pristine map, and once assignments start the shared item data
            // holds swapped values.
            CapturePristineVisuals();
            int swapped = 0;
            int groups = 0;

            for (int gi = 0; gi < Groups.Length; gi++)
            {
                List<Item_Object> raw = GroupPrefabs(gi);
                // A row with fewer than two indexed prefabs has nothing to trade and is skipped
                // without a warning.
                if (raw.Count < 2) continue;
                // De-duplicate by key.
                List<Item> members = new List<Item>();
                // Several prefabs can normalize to one key; for example "item_piton" and
                // "piton(clone)" both give "piton". Only the first Item per key takes part, so
                // every member in the derangement has a distinct key.
                HashSet<string> memberKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int m = 0; m < raw.Count; m++)
                {
                    Item_Object prefab = raw[m];
                    if (prefab == null || prefab.itemData == null) continue;
                    string key = Key(ItemName(prefab));
                    if (string.IsNullOrEmpty(key)) continue;
                    if (memberKeys.Add(key)) members.Add(prefab.itemData);
                }
                if (members.Count >= 2)
                {
                    groups++;
                    int groupSwapped = 0;
                    // Derange takes a list of Visual, so each member's key is wrapped in a Visual
                    // that has no renderers; Derange reads only Key.
                    List<Visual> groupKeys = new List<Visual>();
                    for (int k = 0; k < members.Count; k++)
                    {
                        Visual v = new Visual();
                        v.Key = Key(ItemName(members[k]));
                        groupKeys.Add(v);
                    }

                    // Shuffle every member's visuals but avoid source=itself.
                    int[] perm = Derange(groupKeys);

                    // Snapshot visuals first, then assign.
                    List<ItemVisual> snapshots = new List<ItemVisual>();
                    // All snapshots are taken before the first assignment. If b had already been
                    // given c's look, a later target drawing from b would otherwise receive c's
                    // look instead of b's.
                    for (int s = 0; s < members.Count; s++) snapshots.Add(Snapshot(members[s]));
                    for (int i = 0; i < members.Count; i++)
                    {
                        Item target = members[i];
                        if (target == null) continue;
                        ItemVisual original = snapshots[i];
                        // Only the first snapshot per Item is kept, so the value restored later is
                        // the one from before any swap in this run.
                        if (!Originals.ContainsKey(target)) Originals[target] = original;

                        bool changed = false;
                        // Each other member is tried at most once, beginning at the derangement
                        // slot. If no donor changes anything, because its visuals are identical or
                        // its hand type differs, the target counts as unchanged.
                        for (int step = 0; step < members.Count; step++)
                        {
                            int si = (perm[i] + step) % members.Count;
                            if (si == i) continue;

                            // Piton rows pass allowHand false, so their hand items are neither
                            // copied nor checked for type. Every other row rejects a donor whose
                            // hand type differs from the target's.
                            if (Assign(target, snapshots[si], original, !IsPitonGroup(gi)))
                            {
                                changed = true;
                                // _loggedExample is static and is set only here, so a single
                                // example line is logged.
                                if (!_loggedExample)
                                {
                                    _loggedExample = true;
                                    WKLog.Info("Delusions: example '" + Key(ItemName(target)) + "' now uses the visuals of '" + Key(ItemName(members[si])) + "'.");
                                }
                                break;
                            }
                        }

                        if (changed)
                        {
                            swapped++;
                            groupSwapped++;
                        }
                    }

                    // When no member of the row changed, every donor offered the same sprite,
                    // asset, hand and drop references as its target or was refused for hand type.
                    // The warning lists the member keys so the row can be identified.
                    if (groupSwapped == 0)
                    {
                        StringBuilder why = new StringBuilder();
                        for (int m = 0; m < members.Count; m++)
                        {
                            if (why.Length > 0) why.Append(", ");
                            why.Append(Key(ItemName(members[m])));
                        }
                        WKLog.Warn("Delusions: group " + gi + " has " + members.Count + " item(s) but no visual difference [" + why + "] (they share the same model prefabs).");
                    }
                }
            }

            WKLog.Info("Delusions: item visuals swapped for " + swapped + " item type(s) in " + groups + " group(s).");
            // When nothing was swapped anywhere, the log gives each row's prefab count from the
            // index and whether the item database returned a list. That separates an unloaded
            // database from names that don't match.
            if (swapped == 0)
            {
                StringBuilder missing = new StringBuilder();
                for (int gi = 0; gi < Groups.Length; gi++)
                {
                    if (missing.Length > 0) missing.Append(", ");
                    missing.Append("g").Append(gi).Append(":").Append(GroupPrefabs(gi).Count);
                }
                WKLog.Warn("Delusions: nothing swapped (prefab counts [" + missing + "], database=" + (VanillaAssets.Items() == null ? "null" : "ok") + ").");
            }
        }

        // The piton group keeps its own hand items.
        private static bool IsPitonGroup(int group)
        {
            // GroupKeys holds normalized keys, so "grapplepiton" is tested after Key. An
            // out-of-range index throws inside GroupKeys()[group] and is reported as false.
            try { return GroupKeys()[group].Contains("grapplepiton"); }
            catch { return false; }
        }

        // Only swap hand items when the hand types match.
        private static bool IsHandCompatible(ItemVisual original, ItemVisual donor)
        {
            // Both sides need a hand item. Comparing runtime types means a donor whose HandItem is
            // a different subclass is refused.
            if (donor == null || donor.HandItem == null) return false;
            if (original == null || original.HandItem == null) return false;
            return original.HandItem.GetType() == donor.HandItem.GetType();
        }

        // donor = group member whose visuals we want; original = target's own
        // visuals, used later when we restore.
        private static bool Assign(Item target, ItemVisual donor, ItemVisual original, bool allowHand)
        {
            // Writes each non-null donor field onto the target and returns true when at least one
            // written value differs from the target's original snapshot. Null donor fields leave
            // the target's value alone. With a null original nothing counts as a change, so the
            // caller moves on to the next donor. On a hand type mismatch it returns false before
            // writing anything.
            if (target == null || donor == null) return false;
            // handItemAsset must match the target's own hand type.
            if (allowHand && donor.HandItem != null && !IsHandCompatible(original, donor)) return false;
            bool changed = false;

            if (donor.Sprite != null)
            {
                target.normalSprite = donor.Sprite;
                // The sprite is compared with Unity's object equality; the reflected fields below
                // are compared by reference.
                if (original != null && target.normalSprite != original.Sprite) changed = true;
            }

            if (AssetField != null && donor.Asset != null)
            {
                AssetField.SetValue(target, donor.Asset);
                if (original != null && !ReferenceEquals(donor.Asset, original.Asset)) changed = true;
            }

            if (allowHand && HandField != null && donor.HandItem != null)
            {
                HandField.SetValue(target, donor.HandItem);
                if (original != null && !ReferenceEquals(donor.HandItem, original.HandItem)) changed = true;
            }

            if (DropField != null && donor.Drop != null)
            {
                DropField.SetValue(target, donor.Drop);
                if (original != null && !ReferenceEquals(donor.Drop, original.Drop)) changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Writes every stored snapshot back and empties the map, which lets SwapItemData run again
        /// in the next run. Asset, hand and drop are written even when the stored value is null, so
        /// a null original comes back as null. A null stored sprite is not written.
        /// </summary>
        internal static void RestoreItemData()
        {
            foreach (KeyValuePair<Item, ItemVisual> pair in Originals)
            {
                Item item = pair.Key;
                ItemVisual original = pair.Value;
                if (item == null || original == null) continue;

                if (original.Sprite != null) item.normalSprite = original.Sprite;
                if (AssetField != null) AssetField.SetValue(item, original.Asset);
                if (HandField != null) HandField.SetValue(item, original.HandItem);
                if (DropField != null) DropField.SetValue(item, original.Drop);
            }
            Originals.Clear();
        }

        /// <summary>
        /// Data string type under which an item's donor history is saved; MergeHistory reads it and
        /// WriteHistory overwrites it.
        /// </summary>
        private const string HistoryDataType = "delusionsseen";

        /// <summary>
        /// Set in Awake. RequestPass reaches the live component through it and does nothing while
        /// it is null.
        /// </summary>
        internal static DelusionsEffect Instance;
        /// <summary>
        /// True between Begin and End while the effect is on. Update and RequestPass do nothing
        /// while it is false, and Update clears it after an exception.
        /// </summary>
        private bool _active;
        private float _next;

        /// <summary>
        /// Scene passes run since the last Begin or RequestPass; Update stops at two.
        /// </summary>
        private int _passes;
        /// <summary>
        /// Set by ForceActive and cleared by ResetRun. It makes Begin turn the effect on and
        /// ActiveForHooks report true even when the "evrovia_delusions" binding is off.
        /// </summary>
        private static bool _runActive;
        private static bool _loggedExample;
        /// <summary>
        /// Unscaled time at which the next scene pass may run; 0 lets the next Update run one.
        /// </summary>
        private float _nextPass;
        /// <summary>
        /// Built lazily by GroupKeys: one normalized key set per row of Groups, in the same order.
        /// </summary>
        private static HashSet<string>[] _groupKeys;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// True while the effect is forced for this run or the binding is active, whether or not a
        /// component has called Begin.
        /// </summary>
        internal static bool ActiveForHooks { get { return _runActive || BindingState.IsActive("evrovia_delusions"); } }
        internal static void ForceActive() { _runActive = true; }

        /// <summary>
        /// Clears the forced flag and undoes SwapItemData. The group index, scene snapshots and
        /// donor histories stay filled.
        /// </summary>
        internal static void ResetRun()
        {
            _runActive = false;
            RestoreItemData();
        }

        /// <summary>
        /// Order matters here. Preload builds the group index. SwapItemData captures the pristine
        /// visuals before it writes other members' visuals into the shared item data. Otherwise
        /// later donor lookups would read already swapped values.
        /// </summary>
        internal void Begin(ENT_Player player)
        {
            _active = BindingState.IsActive("evrovia_delusions") || _runActive;
            // _nextPass 0 and _passes 0 make the first Update after Begin run a scene pass
            // straight away.
            _nextPass = 0f;
            _passes = 0;
            if (_active)
            {
                // _indexBuilt latches, so a later Begin reuses the index built the first time
                // instead of reading the database again.
                PreloadAllGroups();
                SwapItemData();
            }
        }

        internal void End()
        {
            // Stops further scene passes and restores item data. Models already written onto scene
            // objects by ApplyModel are not put back.
            _active = false;
            RestoreItemData();
        }

        // Remembers every group member's unswapped visuals by key.
        private static void CapturePristineVisuals()
        {
            // Keeps the first prefab found per key across all rows. Exceptions are swallowed,
            // which can leave the map partly filled.
            try
            {
                // Cleared each time, so a swap that follows RestoreItemData records the restored
                // values.
                Pristine.Clear();
                for (int g = 0; g < Groups.Length; g++)
                {
                    List<Item_Object> prefabs = GroupPrefabs(g);
                    for (int i = 0; i < prefabs.Count; i++)
                    {
                        Item_Object prefab = prefabs[i];
                        if (prefab == null || prefab.itemData == null) continue;
                        string key = Key(ItemName(prefab));
                        if (string.IsNullOrEmpty(key) || Pristine.ContainsKey(key)) continue;
                        Pristine[key] = Snapshot(prefab.itemData);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewinds the pass counter and the timer so the next Update starts a new pair of scene
        /// passes. It is ignored when there is no live component or the component is inactive.
        /// </summary>
        internal static void RequestPass()
        {
            if (Instance == null || !Instance._active) return;
            Instance._passes = 0;
            Instance._nextPass = 0f;
        }

        // Two scene passes: one shortly after start, one later.
        private void Update()
        {
            // Pass 1 runs on the first frame after Begin or RequestPass and sets the next time 4
            // seconds ahead, so pass 2 runs then. After pass 2, _passes is 2 and Update returns
            // early until RequestPass resets it.
            if (!_active || _passes >= 2 || Time.unscaledTime < _nextPass) return;
            _nextPass = Time.unscaledTime + (_passes == 0 ? 4f : 30f);
            _passes++;
            try
            {
                DelusionsSpawnPatch.ResetItemHooks();
                Shuffle();
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions failed: " + ex.Message);
                // Any exception from the hook reset or the shuffle ends the scene passes until the
                // next Begin.
                _active = false;
            }
        }

        /// <summary>
        /// Gathers world items and denizens and records their first-seen looks. Then, in each row
        /// with at least two distinct keys in the scene, every instance gets the first-seen look of
        /// another instance chosen by Derange. Donors come from Snapshots rather than from the
        /// current renderers, so pass 2 re-deals from the original looks instead of stacking on top
        /// of pass 1.
        /// </summary>
        private void Shuffle()
        {
            List<Visual> scene = CollectScene();
            CaptureSnapshots(scene);
            // Update has already incremented _passes, so 1 means the first pass. The key dump is
            // capped at 60 entries to keep the log line bounded.
            if (_passes == 1)
            {
                StringBuilder keys = new StringBuilder();
                for (int i = 0; i < scene.Count && i < 60; i++)
                {
                    if (keys.Length > 0) keys.Append(", ");
                    keys.Append(scene[i].Key);
                }
                WKLog.Info("Delusions: scene keys (" + scene.Count + "): " + keys + ".");
            }

            int replaced = 0;
            int groups = 0;
            int items = 0;
            StringBuilder summary = new StringBuilder();
            for (int g = 0; g < Groups.Length; g++)
            {
                HashSet<string> keySet = GroupKeys()[g];
                List<Visual> members = new List<Visual>();
                for (int i = 0; i < scene.Count; i++)
                {
                    if (keySet.Contains(scene[i].Key)) members.Add(scene[i]);
                }
                // A row needs two instances with two distinct keys; two copies of the same item
                // alone have nothing to trade.
                if (members.Count < 2 || DistinctKeys(members) < 2) continue;

                groups++;
                items += members.Count;
                if (summary.Length > 0) summary.Append(", ");
                summary.Append("g").Append(g).Append(":").Append(members.Count);

                int[] perm = Derange(members);
                for (int i = 0; i < members.Count; i++)
                {
                    Visual source = members[perm[i]];
                    // The source root is always present here: CollectScene sets Root on every
                    // entry, and CaptureSnapshots ran over this same list just above.
                    Snap snap = Snapshots[source.Root];
                    replaced += ApplyModel(members[i], snap, source);
                }
            }

            // Only the first pass logs its summary.
            if (_passes <= 1)
                WKLog.Info("Delusions: " + items + " item(s) in " + groups + " group(s) [" + summary + "], replaced " + replaced + " model part(s).");
        }

        // Keeps the first-seen visual assets of each scene object, so later
        // passes take donors from the original looks.
        private static void CaptureSnapshots(List<Visual> scene)
        {
            // Records only roots that are not yet in Snapshots. The map is static and keyed by
            // GameObject, so entries stay while those objects exist. Null sprites, textures and
            // meshes are left out, so a snapshot's lists can be shorter than the object's renderer
            // lists; ApplyModel cycles through them by index.
            for (int i = 0; i < scene.Count; i++)
            {
                Visual visual = scene[i];
                if (visual.Root == null || Snapshots.ContainsKey(visual.Root)) continue;
                Snap snap = new Snap();
                for (int s = 0; s < visual.Sprites.Count; s++)
                {
                    if (visual.Sprites[s] != null && visual.Sprites[s].sprite != null) snap.Sprites.Add(visual.Sprites[s].sprite);
                }
                for (int m = 0; m < visual.Meshes.Count; m++)
                {
                    Renderer r = visual.Meshes[m];
                    if (r != null && r.sharedMaterial != null && r.sharedMaterial.mainTexture != null) snap.Textures.Add(r.sharedMaterial.mainTexture);
                }
                for (int f = 0; f < visual.Filters.Count; f++)
                {
                    if (visual.Filters[f] != null && visual.Filters[f].sharedMesh != null) snap.Meshes.Add(visual.Filters[f].sharedMesh);
                }
                Snapshots[visual.Root] = snap;
            }
        }

        /// <summary>
        /// Built on the first call and cached. Names that normalize to null are dropped, and
        /// lookups ignore case.
        /// </summary>
        private static HashSet<string>[] GroupKeys()
        {
            if (_groupKeys != null) return _groupKeys;
            _groupKeys = new HashSet<string>[Groups.Length];
            for (int g = 0; g < Groups.Length; g++)
            {
                HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < Groups[g].Length; i++)
                {
                    string key = Key(Groups[g][i]);
                    if (!string.IsNullOrEmpty(key)) keys.Add(key);
                }
                _groupKeys[g] = keys;
            }
            return _groupKeys;
        }

        /// <summary>
        /// Counts keys case-insensitively; duplicate instances of one item count once.
        /// </summary>
        private static int DistinctKeys(List<Visual> members)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < members.Count; i++) keys.Add(members[i].Key);
            return keys.Count;
        }

        // Random permutation in which no member gets a source with its own key.
        // Falls back to the next member with a different key after 32 tries.
        private static int[] Derange(List<Visual> members)
        {
            // Tries up to 32 random Fisher–Yates shuffles. A shuffle is accepted only if no
            // position maps to a member with the same key, compared ignoring case.
            int count = members.Count;
            int[] perm = new int[count];
            for (int attempt = 0; attempt < 32; attempt++)
            {
                for (int i = 0; i < count; i++) perm[i] = i;
                for (int i = count - 1; i > 0; i--)
                {
                    // Random.Range with int arguments excludes the upper bound, so j falls in
                    // 0..i, the usual Fisher–Yates step.
                    int j = UnityEngine.Random.Range(0, i + 1);
                    int tmp = perm[i];
                    perm[i] = perm[j];
                    perm[j] = tmp;
                }
                bool valid = true;
                for (int i = 0; i < count; i++)
                {
                    if (string.Equals(members[i].Key, members[perm[i]].Key, StringComparison.OrdinalIgnoreCase))
                    {
                        valid = false;
                        break;
                    }
                }
                if (valid) return perm;
            }
            // When no valid shuffle was found, each member takes the next member cyclically with a
            // different key, and the result need not be a permutation. Example: keys [a,a,b] allow
            // no derangement. Member 0 skips 1 and takes 2, member 1 takes 2, member 2 takes 0,
            // giving [2,2,0].
            for (int i = 0; i < count; i++)
            {
                // If every member shares one key, pick stays i and the member is its own source.
                int pick = i;
                for (int step = 1; step <= count; step++)
                {
                    int candidate = (i + step) % count;
                    if (!string.Equals(members[i].Key, members[candidate].Key, StringComparison.OrdinalIgnoreCase))
                    {
                        pick = candidate;
                        break;
                    }
                }
                perm[i] = pick;
            }
            return perm;
        }

        /// <summary>
        /// Keys that RandomizeInstance has already warned about, so each key warns at most once.
        /// </summary>
        private static readonly Dictionary<string, bool> LoggedNoChange = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Donor key last given to each target key; RandomizePickup leaves it out so the same swap
        /// doesn't repeat back to back.
        /// </summary>
        private static readonly Dictionary<string, string> LastPickupDonor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Donor key last used anywhere in each row, also left out by RandomizePickup.
        /// </summary>
        private static readonly Dictionary<int, string> LastDonorByGroup = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by RuntimeHelpers.GetHashCode of the Item_Object. That identity hash is not
        /// guaranteed to be unique, so two objects can share an entry.
        /// </summary>
        private static readonly Dictionary<int, string> LastDonorByItem = new Dictionary<int, string>();
        // All donors an item has held, keyed by its history key.
        private static readonly Dictionary<string, HashSet<string>> DonorHistory = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // Item fields copied from the donor when the function is swapped too.
        private static readonly string[] FunctionalFields = new string[]
        {
            "itemName", "itemTag", "itemTags", "prefabName", "inventoryScale", "lockboxScale", "itemWeight", "dropVel",
            "pocketable", "pouchable", "upDirection", "interactType", "customDropLayer", "data", "dataModules", "worth",
            "bagPosition", "bagRotation", "pickupSounds", "useFlags", "flagOnPickup", "flagOnDrop", "pickupStat",
            "unlockType", "progressionUnlockID", "statUnlockName", "statUnlockAmount", "unlockSprite", "unlockTextDesc",
            "respawnLimit", "respawnLimitFlagID", "executionModules"
        };

        /// <summary>
        /// prefabName wins over itemName. Either may still carry prefixes or "(Clone)", so callers
        /// pass the result through Key.
        /// </summary>
        private static string ItemName(Item item)
        {
            if (item == null) return null;
            if (!string.IsNullOrEmpty(item.prefabName)) return item.prefabName;
            return item.itemName;
        }

        /// <summary>
        /// Same order as for Item, falling back to the GameObject name when the item data is
        /// missing or has neither name.
        /// </summary>
        private static string ItemName(Item_Object item)
        {
            if (item == null) return null;
            if (item.itemData != null)
            {
                if (!string.IsNullOrEmpty(item.itemData.prefabName)) return item.itemData.prefabName;
                if (!string.IsNullOrEmpty(item.itemData.itemName)) return item.itemData.itemName;
            }
            return item.name;
        }

        /// <summary>
        /// Makes AsItemObject log the database entry type only once.
        /// </summary>
        private static bool _loggedDbType;

        /// <summary>
        /// Accepts a database entry that is an Item_Object, a GameObject or any Component. It looks
        /// on the GameObject itself first, then its children including inactive ones, and returns
        /// null for anything else.
        /// </summary>
        private static Item_Object AsItemObject(object entry)
        {
            if (entry == null) return null;
            Item_Object direct = entry as Item_Object;
            if (direct != null) return direct;
            GameObject go = entry as GameObject;
            if (go == null)
            {
                Component comp = entry as Component;
                if (comp != null) go = comp.gameObject;
            }
            if (go == null) return null;
            if (!_loggedDbType)
            {
                _loggedDbType = true;
                WKLog.Info("Delusions: item database entries are GameObjects (e.g. " + go.name + ").");
            }
            Item_Object io = go.GetComponent<Item_Object>();
            if (io == null) io = go.GetComponentInChildren<Item_Object>(true);
            return io;
        }

        /// <summary>
        /// Row index to prefab list. GroupPrefabs, PrefabsInGroup and RepairGroupMembers share and
        /// change the same list objects, so members added by a repair show up in later lookups.
        /// </summary>
        private static readonly Dictionary<int, List<Item_Object>> PrefabsByGroup = new Dictionary<int, List<Item_Object>>();
        /// <summary>
        /// Set before the build starts, so a build that throws is not retried and keeps whatever
        /// rows it had filled.
        /// </summary>
        private static bool _indexBuilt;
        /// <summary>
        /// Set by PreloadAllGroups to whether any row found a prefab.
        /// </summary>
        private static bool _preloaded;

        // Visual assets of a prefab: sprites, textures and meshes.
        private class Snap
        {
            /// <summary>
            /// Flat lists that are not tied to renderer slots; ApplyModel indexes them modulo their
            /// length.
            /// </summary>
            internal readonly List<Sprite> Sprites = new List<Sprite>();
            internal readonly List<Texture> Textures = new List<Texture>();
            internal readonly List<Mesh> Meshes = new List<Mesh>();
        }
        /// <summary>
        /// First-seen look of each scene object, keyed by its root GameObject. CaptureSnapshots and
        /// RandomizeInstance fill it, and Shuffle reads donors from it.
        /// </summary>
        private static readonly Dictionary<GameObject, Snap> Snapshots = new Dictionary<GameObject, Snap>();

        private class Visual
        {
            internal string Key;
            internal GameObject Root;
            internal readonly List<Renderer> Renderers = new List<Renderer>();
            internal readonly List<SpriteRenderer> Sprites = new List<SpriteRenderer>();
            /// <summary>
            /// Holds every renderer that is not a SpriteRenderer, whatever its kind; mesh data
            /// itself is reached through Filters.
            /// </summary>
            internal readonly List<Renderer> Meshes = new List<Renderer>();
            internal readonly List<MeshFilter> Filters = new List<MeshFilter>();
            internal readonly List<Collider> Colliders = new List<Collider>();
        }

        /// <summary>
        /// Includes inactive children. Each renderer goes to Sprites when it is a SpriteRenderer
        /// and to Meshes otherwise; filters and colliders are collected alongside.
        /// </summary>
        private static Visual VisualFrom(GameObject root)
        {
            Visual v = new Visual();
            v.Root = root;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                v.Renderers.Add(r);
                SpriteRenderer sr = r as SpriteRenderer;
                if (sr != null) v.Sprites.Add(sr);
                else v.Meshes.Add(r);
            }
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++) if (filters[i] != null) v.Filters.Add(filters[i]);
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++) if (colliders[i] != null) v.Colliders.Add(colliders[i]);
            return v;
        }

        /// <summary>
        /// Reads the object's current sprites, main textures and meshes, not a stored first-seen
        /// look, and skips null values.
        /// </summary>
        private static Snap SnapFrom(GameObject root)
        {
            Snap s = new Snap();
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                SpriteRenderer sr = r as SpriteRenderer;
                if (sr != null) { if (sr.sprite != null) s.Sprites.Add(sr.sprite); }
                else if (r.sharedMaterial != null && r.sharedMaterial.mainTexture != null) s.Textures.Add(r.sharedMaterial.mainTexture);
            }
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++) if (filters[i] != null && filters[i].sharedMesh != null) s.Meshes.Add(filters[i].sharedMesh);
            return s;
        }

        /// <summary>
        /// FindObjectsOfType returns active objects only. Entries need a key and at least one
        /// renderer or mesh filter, and the seen set keeps an object found by more than one query
        /// from being listed twice.
        /// </summary>
        private static List<Visual> CollectScene()
        {
            List<Visual> result = new List<Visual>();
            HashSet<GameObject> seen = new HashSet<GameObject>();
            UnityEngine.Object[] raw = UnityEngine.Object.FindObjectsOfType(typeof(Item_Object));
            for (int i = 0; i < raw.Length; i++)
            {
                Item_Object prefab = raw[i] as Item_Object;
                if (prefab == null) continue;
                // Only instances in a loaded scene.
                if (!prefab.gameObject.scene.IsValid()) continue;
                string key = Key(ItemName(prefab));
                if (key == null) continue;
                if (!seen.Add(prefab.gameObject)) continue;
                Visual visual = VisualFrom(prefab.gameObject);
                visual.Key = key;
                if (visual.Renderers.Count > 0 || visual.Filters.Count > 0) result.Add(visual);
            }
            // Denizens without an Item_Object are collected the same way.
            AddDenizens(result, seen, typeof(DEN_Roach));
            // Denizens are keyed by GameObject name through Key. For example, "Roach_Gold(Clone)"
            // becomes "roach_gold" and lands in the first roach row.
            AddDenizens(result, seen, typeof(DEN_GiantRoach));
            AddDenizens(result, seen, typeof(DEN_Crawler));
            return result;
        }

        /// <summary>
        /// Scans every loaded GameObject, inactive ones included, and builds one entry per item
        /// root. The key comes from the item data's names when there is an Item_Object, else from
        /// the object name. Objects with an Item_Object above them are skipped, so an item's child
        /// parts don't become entries of their own. Renderers without a shared material and filters
        /// without a mesh are left out.
        /// </summary>
        private static List<Visual> CollectSceneLegacy()
        {
            List<Visual> result = new List<Visual>();
            HashSet<GameObject> seen = new HashSet<GameObject>();
            UnityEngine.Object[] gos = Resources.FindObjectsOfTypeAll(typeof(GameObject));
            for (int i = 0; i < gos.Length; i++)
            {
                GameObject go = gos[i] as GameObject;
                if (go == null) continue;
                if (!go.scene.IsValid()) continue;
                Transform parent = go.transform.parent;
                if (parent != null && parent.GetComponentInParent<Item_Object>() != null) continue;
                // Find the item by component first, else use the object name.
                Item_Object item = go.GetComponent<Item_Object>();
                if (item == null) item = go.GetComponentInChildren<Item_Object>(true);
                string name = go.name;
                if (item != null && item.itemData != null)
                {
                    if (!string.IsNullOrEmpty(item.itemData.prefabName)) name = item.itemData.prefabName;
                    else if (!string.IsNullOrEmpty(item.itemData.itemName)) name = item.itemData.itemName;
                }
                string key = Key(name);
                if (key == null) continue;
                // The root is the object carrying the Item_Object, which may be a child of go, or
                // go itself when there is none.
                GameObject root = item != null ? item.gameObject : go;
                if (!seen.Add(root)) continue;
                Visual visual = new Visual();
                visual.Key = key;
                visual.Root = root;
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < renderers.Length; j++)
                {
                    Renderer r = renderers[j];
                    if (r == null || r.sharedMaterial == null) continue;
                    visual.Renderers.Add(r);
                    SpriteRenderer sr = r as SpriteRenderer;
                    if (sr != null) visual.Sprites.Add(sr);
                    else visual.Meshes.Add(r);
                }
                MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
                for (int j = 0; j < filters.Length; j++) if (filters[j] != null && filters[j].sharedMesh != null) visual.Filters.Add(filters[j]);
                Collider[] cols = root.GetComponentsInChildren<Collider>(true);
                for (int j = 0; j < cols.Length; j++) if (cols[j] != null) visual.Colliders.Add(cols[j]);
                if (visual.Renderers.Count > 0 || visual.Filters.Count > 0) result.Add(visual);
            }
            return result;
        }

        /// <summary>
        /// Rows RepairGroupMembers has already handled; each row is repaired at most once.
        /// </summary>
        private static readonly HashSet<int> RepairedGroups = new HashSet<int>();
        /// <summary>
        /// VisualFingerprint results keyed by asset instance ID.
        /// </summary>
        private static readonly Dictionary<int, int> Fingerprints = new Dictionary<int, int>();

        /// <summary>
        /// Uses the same scene, key and renderer filters as the item pass, but takes the key from
        /// the object's name because these objects have no item data.
        /// </summary>
        private static void AddDenizens(List<Visual> result, HashSet<GameObject> seen, Type type)
        {
            UnityEngine.Object[] raw = UnityEngine.Object.FindObjectsOfType(type);
            for (int i = 0; i < raw.Length; i++)
            {
                Component c = raw[i] as Component;
                if (c == null) continue;
                if (!c.gameObject.scene.IsValid()) continue;
                string key = Key(c.gameObject.name);
                if (key == null) continue;
                if (!seen.Add(c.gameObject)) continue;
                Visual visual = VisualFrom(c.gameObject);
                visual.Key = key;
                if (visual.Renderers.Count > 0 || visual.Filters.Count > 0) result.Add(visual);
            }
        }

        // Copies the donor's collider shapes so interactions match the model on
        // screen; missing colliders are added.
        private static int CopyColliders(Visual target, Visual source)
        {
            // Pairs target collider i with donor collider i modulo the donor's count and copies
            // the shape only between the same collider types. When the donor has more colliders,
            // new components of the donor's types are added to the target root and appended to
            // target.Colliders. Example: target has one box, donor has a box and a sphere; the box
            // is copied and a sphere is added, returning 2.
            int copied = 0;
            for (int i = 0; i < target.Colliders.Count; i++)
            {
                Collider dst = target.Colliders[i];
                if (dst == null || source.Colliders.Count == 0) continue;
                Collider src = source.Colliders[i % source.Colliders.Count];
                if (src == null) continue;
                if (CopyGeometry(dst, src)) copied++;
            }
            for (int i = target.Colliders.Count; i < source.Colliders.Count; i++)
            {
                Collider src = source.Colliders[i];
                if (src == null || target.Root == null) continue;
                try
                {
                    // Components that can't be added raise exceptions, which are swallowed; that
                    // collider is skipped.
                    Component added = target.Root.AddComponent(src.GetType());
                    Collider col = added as Collider;
                    if (col != null) target.Colliders.Add(col);
                    if (col != null && CopyGeometry(col, src)) copied++;
                }
                catch { }
            }
            return copied;
        }

        /// <summary>
        /// Works only for the same concrete type. It copies the box, sphere, capsule or mesh shape
        /// and the trigger flag, and returns false for any other collider type.
        /// </summary>
        private static bool CopyGeometry(Collider target, Collider donor)
        {
            if (target == null || donor == null || target.GetType() != donor.GetType()) return false;
            try
            {
                BoxCollider bt = target as BoxCollider, bd = donor as BoxCollider;
                if (bt != null && bd != null) { bt.center = bd.center; bt.size = bd.size; bt.isTrigger = bd.isTrigger; return true; }
                SphereCollider st = target as SphereCollider, sd = donor as SphereCollider;
                if (st != null && sd != null) { st.center = sd.center; st.radius = sd.radius; st.isTrigger = sd.isTrigger; return true; }
                CapsuleCollider ct = target as CapsuleCollider, cd = donor as CapsuleCollider;
                if (ct != null && cd != null) { ct.center = cd.center; ct.radius = cd.radius; ct.height = cd.height; ct.direction = cd.direction; ct.isTrigger = cd.isTrigger; return true; }
                MeshCollider mt = target as MeshCollider, md = donor as MeshCollider;
                if (mt != null && md != null) { mt.sharedMesh = md.sharedMesh; mt.convex = md.convex; mt.isTrigger = md.isTrigger; return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Fills the index through GroupPrefabs, logs the per-row counts and sets _preloaded.
        /// </summary>
        internal static void PreloadAllGroups()
        {
            int groups = 0, members = 0;
            StringBuilder summary = new StringBuilder();
            for (int i = 0; i < Groups.Length; i++)
            {
                List<Item_Object> found = GroupPrefabs(i);
                if (found.Count == 0) continue;
                groups++;
                members += found.Count;
                if (summary.Length > 0) summary.Append(", ");
                summary.Append("g").Append(i).Append(":").Append(found.Count);
            }
            _preloaded = members > 0;
            if (members == 0)
            {
                // The database read is wrapped so that a failing call still produces the warning.
                IList all = null;
                try { all = VanillaAssets.Items(); } catch { }
                WKLog.Warn("Delusions: preload found 0 prefabs (item database = " + (all == null ? "null" : all.Count.ToString()) + ").");
            }
            else WKLog.Info("Delusions: preloaded " + members + " item prefab(s) in " + groups + " group(s) [" + summary + "].");
        }

        // Single pass over the item database: bucket prefabs by key, then
        // collect each group's members from the buckets.
        private static void BuildGroupIndex()
        {
            if (_indexBuilt) return;
            _indexBuilt = true;
            try
            {
                Dictionary<string, List<Item_Object>> byKey =
                    new Dictionary<string, List<Item_Object>>(StringComparer.OrdinalIgnoreCase);

                IList all = VanillaAssets.Items();
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    Item_Object prefab = AsItemObject(all[i]);
                    if (prefab == null) continue;
                    string key = Key(ItemName(prefab));
                    if (string.IsNullOrEmpty(key)) continue;
                    List<Item_Object> bucket;
                    if (!byKey.TryGetValue(key, out bucket))
                    {
                        bucket = new List<Item_Object>();
                        byKey[key] = bucket;
                    }
                    bucket.Add(prefab);
                }

                HashSet<string>[] keySets = GroupKeys();
                for (int g = 0; g < keySets.Length; g++)
                {
                    List<Item_Object> found = new List<Item_Object>();
                    foreach (string key in keySets[g])
                    {
                        List<Item_Object> bucket;
                        if (!byKey.TryGetValue(key, out bucket)) continue;
                        // Contains compares references. The same prefab reached through two keys
                        // is listed once, while two different prefabs with the same key both stay.
                        for (int i = 0; i < bucket.Count; i++) if (!found.Contains(bucket[i])) found.Add(bucket[i]);
                    }
                    // Every row gets a list, empty when none of its keys matched.
                    PrefabsByGroup[g] = found;
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("Delusions: group index failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Always returns a list, never null. Rows the index didn't fill, including numbers outside
        /// Groups such as -1, get an empty list stored under that number.
        /// </summary>
        private static List<Item_Object> GroupPrefabs(int group)
        {
            BuildGroupIndex();
            List<Item_Object> result;
            if (PrefabsByGroup.TryGetValue(group, out result)) return result;
            result = new List<Item_Object>();
            PrefabsByGroup[group] = result;
            return result;
        }

        /// <summary>
        /// Reads the width of the prefab's icon texture and of each renderer's sprite and main
        /// texture, discarding the values; any exception is swallowed.
        /// </summary>
        private static void TouchAssets(Item_Object prefab)
        {
            try
            {
                if (prefab == null) return;
                if (prefab.itemData != null)
                {
                    Sprite sprite = prefab.itemData.normalSprite;
                    if (sprite != null && sprite.texture != null) { int keep = sprite.texture.width; }
                }
                Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null) continue;
                    SpriteRenderer sr = r as SpriteRenderer;
                    if (sr != null && sr.sprite != null && sr.sprite.texture != null) { int keep = sr.sprite.texture.width; }
                    if (r.sharedMaterial != null && r.sharedMaterial.mainTexture != null) { int keep = r.sharedMaterial.mainTexture.width; }
                }
            }
            catch { }
        }

        /// <summary>
        /// targetKey must already be normalized, because it is compared against the normalized key
        /// sets. Returns null when the key is in no row or no other member has an icon.
        /// </summary>
        internal static Sprite RandomSpriteFor(string targetKey)
        {
            int gidx = GroupIndex(targetKey);
            if (gidx < 0) return null;
            List<Item_Object> prefabs = GroupPrefabs(gidx);
            List<Item_Object> pool = new List<Item_Object>();
            for (int i = 0; i < prefabs.Count; i++)
            {
                Item_Object p = prefabs[i];
                if (p == null || p.itemData == null || p.itemData.normalSprite == null) continue;
                string k = Key(ItemName(p));
                if (string.IsNullOrEmpty(k) || string.Equals(k, targetKey, StringComparison.OrdinalIgnoreCase)) continue;
                pool.Add(p);
            }
            if (pool.Count == 0) return null;
            return pool[UnityEngine.Random.Range(0, pool.Count)].itemData.normalSprite;
        }

        // Per-item identity: the itemGUID when present, else key and instance hash.
        private static string HistoryKey(Item_Object item, string key)
        {
            try
            {
                if (item != null && item.itemData != null && !string.IsNullOrEmpty(item.itemData.itemGUID)) return "g:" + item.itemData.itemGUID;
            }
            catch { }
            // Without a GUID, the identity hash ties the history to this object, so another
            // instance with the same key starts its own history.
            return "k:" + key + "#" + RuntimeHelpers.GetHashCode(item);
        }

        // The donor history is stored in the item's data strings.
        private static void MergeHistory(Item item, HashSet<string> history)
        {
            // Adds the saved entries to the in-memory set and removes none. Empty or
            // whitespace-only parts are ignored, and exceptions are swallowed.
            try
            {
                string saved = item.GetFirstDataStringByType(HistoryDataType, false);
                if (string.IsNullOrEmpty(saved)) return;
                foreach (string part in saved.Split(','))
                {
                    string k = part.Trim();
                    if (k.Length > 0) history.Add(k);
                }
            }
            catch { }
        }

        private static void WriteHistory(Item item, HashSet<string> history)
        {
            try
            {
                // Joins the keys with commas, replacing the stored string of this type.
                StringBuilder sb = new StringBuilder();
                foreach (string k in history)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(k);
                }
                item.SetFirstDataStringsofType(HistoryDataType, sb.ToString());
            }
            catch { }
        }

        // Gives a picked-up item another group member's model, icon and (where
        // the group allows it) function.
        internal static bool RandomizePickup(Item_Object item)
        {
            // Finds the item's row, repairs it if needed and builds the pool of other members. It
            // filters candidates through several avoid lists and a look check, then tries them in
            // random order until one changes the item's asset. If none does, it forces the first
            // eligible member. It returns true once a donor is applied and its history recorded.
            if (item == null || item.itemData == null) return false;

            string key = Key(ItemName(item));
            if (string.IsNullOrEmpty(key)) return false;
            int groupIndex = GroupIndex(key);
            if (groupIndex < 0) return false;
            // Runs before the pool is built so that a row the index left short can take members
            // from loaded objects.
            RepairGroupMembers(groupIndex);

            // PrefabsInGroup leaves out only the exact key; selfKeys below also leaves out the
            // item's other name forms.
            List<Item_Object> pool = PrefabsInGroup(groupIndex, key);
            if (pool.Count == 0) return false;

            string avoidDonor;
            LastPickupDonor.TryGetValue(key, out avoidDonor);

            string avoidGroup;
            LastDonorByGroup.TryGetValue(groupIndex, out avoidGroup);

            int itemHash = RuntimeHelpers.GetHashCode(item);
            string avoidItem;
            LastDonorByItem.TryGetValue(itemHash, out avoidItem);

            string historyKey = HistoryKey(item, key);
            HashSet<string> seen;
            if (!DonorHistory.TryGetValue(historyKey, out seen))
            {
                seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                DonorHistory[historyKey] = seen;
            }
            MergeHistory(item.itemData, seen);

            // Candidates: not the item itself, not a recent donor, not already seen.
            List<Item_Object> candidates = new List<Item_Object>();
            // After a function swap, the item data carries the donor's itemName and prefabName, so
            // the current key, the data names and the object name can normalize differently. All
            // of these forms are excluded.
            HashSet<string> selfKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            selfKeys.Add(key);
            try
            {
                selfKeys.Add(Key(item.itemData.prefabName));
                selfKeys.Add(Key(item.itemData.itemName));
                selfKeys.Add(Key(item.name));
            }
            catch { }

            // Members whose pristine asset looks exactly like the item's current asset are skipped.
            Item_Object origAsset = AssetField == null ? null : AssetField.GetValue(item.itemData) as Item_Object;
            // The asset the item data points to now, which after an earlier swap can be a previous
            // donor's.
            int origFingerprint = VisualFingerprint(origAsset);

            for (int i = 0; i < pool.Count; i++)
            {
                Item_Object candidate = pool[i];
                if (candidate == null) continue;
                string candidateKey = Key(ItemName(candidate));
                if (string.IsNullOrEmpty(candidateKey) || selfKeys.Contains(candidateKey)) continue;

                ItemVisual pristineCand;
                // A candidate is skipped when its pristine asset fingerprints the same as the
                // item's current asset, for example both 16499, because taking it would change
                // nothing visible. A fingerprint of 0 means unknown and never matches here.
                if (Pristine.TryGetValue(candidateKey, out pristineCand)
                    && origFingerprint != 0
                    && VisualFingerprint(pristineCand.Asset) == origFingerprint)
                {
                    continue;
                }
                if (string.Equals(candidateKey, avoidDonor, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidateKey, avoidGroup, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidateKey, avoidItem, StringComparison.OrdinalIgnoreCase)
                    || seen.Contains(candidateKey)) continue;
                candidates.Add(candidate);
            }

            // Every member already seen: start the history over.
            if (candidates.Count == 0)
            {
                // When the history is exhausted it starts over. This second round drops the
                // fingerprint test, the selfKeys forms and avoidItem, and keeps only the last
                // donor for this key and for this row out; the pool already lacks the exact key.
                seen.Clear();
                for (int i = 0; i < pool.Count; i++)
                {
                    Item_Object candidate = pool[i];
                    if (candidate == null) continue;
                    string candidateKey = Key(ItemName(candidate));
                    if (string.IsNullOrEmpty(candidateKey) || string.Equals(candidateKey, avoidDonor, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidateKey, avoidGroup, StringComparison.OrdinalIgnoreCase)) continue;
                    candidates.Add(candidate);
                }
            }
            // Last resort: any group member.
            if (candidates.Count == 0)
            {
                // Uses the pool list itself, so the shuffle below reorders it; PrefabsInGroup
                // returns a fresh list on each call.
                candidates = pool;
            }

            // Incremental Fisher–Yates: each step swaps a random untried candidate into slot i and
            // tries it, so every candidate is tried at most once, in random order.
            for (int i = 0; i < candidates.Count; i++)
            {
                int j = UnityEngine.Random.Range(i, candidates.Count);
                Item_Object tmp = candidates[i];
                candidates[i] = candidates[j];
                candidates[j] = tmp;

                Item_Object donor = candidates[i];
                if (donor == null) continue;
                string donorKey = Key(ItemName(donor));

                // Fingerprints the item's asset before and after applying. Equal non-zero values
                // mean the asset field ended up the same, and the next candidate is tried. A
                // visual-only target never has its asset written, so it is not compared.
                int beforeFp = VisualFingerprint(AssetField == null ? null : AssetField.GetValue(item.itemData) as Item_Object);
                bool targetIsFloppy = IsFloppyGroup(groupIndex);
                bool targetIsRoach = IsRoachGroup(groupIndex);
                bool targetVisualOnly = IsTrinketGroup(groupIndex) || targetIsFloppy;
                // Writes the model and the data before the check. A rejected donor's writes stay
                // until the next donor overwrites them.
                ApplyPickupVisuals(item, donor, targetVisualOnly, targetIsRoach);

                int appliedFp = VisualFingerprint(AssetField == null ? null : AssetField.GetValue(item.itemData) as Item_Object);
                // Visual-only rows never write the asset, so for them any donor is accepted.
                // Example: fingerprint 123 before and 123 after means the asset ended up looking
                // the same, and the next candidate is tried.
                bool sameAsOriginal = !targetVisualOnly && beforeFp != 0 && appliedFp != 0 && beforeFp == appliedFp;

                if (!sameAsOriginal)
                {
                    // Records the donor in all three avoid maps and in the history, then saves the
                    // history into the item's data strings.
                    LastPickupDonor[key] = donorKey;
                    LastDonorByGroup[groupIndex] = donorKey;
                    LastDonorByItem[itemHash] = donorKey;
                    seen.Add(donorKey);
                    WriteHistory(item.itemData, seen);
                    DelusionsArtifactState.Apply(item.itemData);

                    WKLog.Info("Delusions: pickup '" + key + "' -> '" + donorKey
                        + (targetIsFloppy ? "' (visual only, floppy effect kept)."
                        : IsTrinketGroup(groupIndex) ? "' (visual only, trinket effect kept)."
                        : targetIsRoach ? "' (value kept)."
                        : "' (model + hand + icon + function)."));
                    return true;
                }
            }

            // The forced round takes the first pool member, in the order the shuffle left, whose
            // key is not one of the item's own forms. It applies that member without the look
            // check.
            for (int i = 0; i < pool.Count; i++)
            {
                Item_Object donor = pool[i];
                if (donor == null) continue;
                string donorKey = Key(ItemName(donor));
                if (string.IsNullOrEmpty(donorKey) || selfKeys.Contains(donorKey)) continue;

                bool targetIsFloppy = IsFloppyGroup(groupIndex);
                bool targetIsRoach = IsRoachGroup(groupIndex);
                bool targetVisualOnly = IsTrinketGroup(groupIndex) || targetIsFloppy;
                ApplyPickupVisuals(item, donor, targetVisualOnly, targetIsRoach);

                LastPickupDonor[key] = donorKey;
                LastDonorByGroup[groupIndex] = donorKey;
                LastDonorByItem[itemHash] = donorKey;
                seen.Add(donorKey);
                WriteHistory(item.itemData, seen);
                DelusionsArtifactState.Apply(item.itemData);
                WKLog.Info("Delusions: pickup '" + key + "' -> '" + donorKey + "' (forced).");
                return true;
            }

            // Reached only when every pool member is null, has no key or is one of the item's own
            // forms.
            return false;
        }

        /// <summary>
        /// Removes the perks of the trinket that matches oldKey from the player, then grants the
        /// donor trinket's content. The two lookups can fail separately, so a removal can happen
        /// without a grant; exceptions are logged.
        /// </summary>
        private static void SwapTrinketEffect(string oldKey, string donorKey)
        {
            try
            {
                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null) return;

                object oldAsset = FindTrinketAsset(oldKey);
                object donorAsset = FindTrinketAsset(donorKey);
                if (oldAsset != null)
                {
                    IList oldPerks = TrinketPerks(oldAsset);
                    for (int i = 0; oldPerks != null && i < oldPerks.Count; i++) RemovePerk(player, oldPerks[i]);
                }

                if (donorAsset != null)
                {
                    VanillaAssets.GrantTrinketContent(player, donorAsset);
                    WKLog.Info("Delusions: trinket effect '" + oldKey + "' -> '" + donorKey + "'.");
                }
            }
            catch (Exception ex) { WKLog.Warn("Delusions trinket effect swap failed: " + ex.Message); }
        }

        /// <summary>
        /// Matches substrings of lowercased asset names and returns the first match in list order.
        /// Key already strips "trinket_", so a normalized key such as "helmet" matches any trinket
        /// asset whose name contains "helmet".
        /// </summary>
        private static object FindTrinketAsset(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                string wanted = key.ToLowerInvariant();
                string bare = wanted.StartsWith("trinket_") ? wanted.Substring("trinket_".Length) : wanted;
                IList trinkets = VanillaAssets.Trinkets();
                for (int i = 0; trinkets != null && i < trinkets.Count; i++)
                {
                    object asset = trinkets[i];
                    UnityEngine.Object u = asset as UnityEngine.Object;
                    if (u == null) continue;
                    string name = u.name.ToLowerInvariant();
                    if (name.Contains(wanted) || name.Contains(bare)) return asset;
                }
            }
            catch { }
            return null;
        }

        private static IList TrinketPerks(object trinket)
        {
            try
            {
                // perksToGrant is read by reflection. The result is null when the field is missing
                // or its value is not an IList.
                FieldInfo perks = trinket.GetType().GetField("perksToGrant", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return perks == null ? null : perks.GetValue(trinket) as IList;
            }
            catch { return null; }
        }

        /// <summary>
        /// Invokes the first player method named RemovePerk whose parameters can all be filled. A
        /// parameter the perk fits gets the perk, int gets 1 and bool gets true; an overload with
        /// any other parameter type is passed over. Exceptions are swallowed.
        /// </summary>
        private static void RemovePerk(ENT_Player player, object perk)
        {
            if (player == null || perk == null) return;
            try
            {
                MethodInfo[] methods = player.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo m = methods[i];
                    if (m.Name != "RemovePerk") continue;
                    ParameterInfo[] pars = m.GetParameters();
                    object[] args = new object[pars.Length];
                    bool ok = true;
                    for (int a = 0; a < pars.Length; a++)
                    {
                        Type t = pars[a].ParameterType;
                        if (t.IsInstanceOfType(perk)) args[a] = perk;
                        else if (t == typeof(int)) args[a] = 1;
                        else if (t == typeof(bool)) args[a] = true;
                        else { ok = false; break; }
                    }
                    if (!ok) continue;
                    m.Invoke(player, args);
                    return;
                }
            }
            catch { }
        }


        /// <summary>
        /// Checks the configured names, not the normalized keys; as configured, the two roach rows
        /// match.
        /// </summary>
        private static bool IsRoachGroup(int group)
        {
            return GroupHasMember(group,
                "roach_gold", "roach_lemon", "roach_platinum", "roach_flying_ruby",
                "roach_platinum_navmesh", "roach_gold_navmesh");
        }

        /// <summary>
        /// True when any configured name in the row starts with "floppy", ignoring case.
        /// </summary>
        private static bool IsFloppyGroup(int group)
        {
            try
            {
                if (group < 0 || group >= Groups.Length) return false;
                string[] members = Groups[group];
                for (int i = 0; members != null && i < members.Length; i++)
                {
                    string m = members[i] == null ? string.Empty : members[i].Trim();
                    if (m.StartsWith("floppy", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Compares trimmed configured names with the given names, ignoring case; an out-of-range
        /// row gives false.
        /// </summary>
        private static bool GroupHasMember(int group, params string[] members)
        {
            try
            {
                if (group < 0 || group >= Groups.Length) return false;
                string[] configured = Groups[group];
                for (int i = 0; configured != null && i < configured.Length; i++)
                {
                    string item = configured[i] == null ? string.Empty : configured[i].Trim();
                    for (int j = 0; j < members.Length; j++)
                    {
                        if (string.Equals(item, members[j], StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // An item is eligible for the effect if its key exists in one of the swap
        // groups. Prefix tags are already stripped by Key().
        internal static bool IsAffected(Item item)
        {
            // Uses the same key path as the swaps, so an item counts as affected exactly when its
            // normalized name is in some row.
            if (item == null) return false;
            try
            {
                string key = Key(ItemName(item));
                return !string.IsNullOrEmpty(key) && GroupIndex(key) >= 0;
            }
            catch { return false; }
        }

        // Trinket group: visuals are swapped while gameplay values stay with the target.
        private static bool IsTrinketGroup(int group)
        {
            // Trimmed names are compared ignoring case; as configured, only the trinket row
            // contains these names.
            try
            {
                if (group < 0 || group >= Groups.Length) return false;
                string[] members = Groups[group];
                for (int i = 0; members != null && i < members.Length; i++)
                {
                    string key = members[i] == null ? string.Empty : members[i].Trim();
                    if (string.Equals(key, "trinket_beta", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(key, "trinket_base", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Picks a donor uniformly among members with another key, with no repair, avoid lists or
        /// history. Returns false only when no such member exists; otherwise it returns true after
        /// the apply, even if ApplyDonorToItem caught and logged an error.
        /// </summary>
        internal static bool RandomizeHeld(Item item)
        {
            if (item == null) return false;
            string key = Key(ItemName(item));
            if (string.IsNullOrEmpty(key)) return false;
            int groupIndex = GroupIndex(key);
            if (groupIndex < 0) return false;
            List<Item_Object> pool = PrefabsInGroup(groupIndex, key);
            if (pool.Count == 0) return false;

            List<Item_Object> candidates = new List<Item_Object>();
            for (int i = 0; i < pool.Count; i++)
            {
                Item_Object candidate = pool[i];
                if (candidate == null) continue;
                string candidateKey = Key(ItemName(candidate));
                if (string.IsNullOrEmpty(candidateKey) || string.Equals(candidateKey, key, StringComparison.OrdinalIgnoreCase)) continue;
                candidates.Add(candidate);
            }
            if (candidates.Count == 0) return false;

            Item_Object donor = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            string donorKey = Key(ItemName(donor));
            bool targetIsFloppy = IsFloppyGroup(groupIndex);
            bool targetIsRoach = IsRoachGroup(groupIndex);
            // Trinkets/floppies look swapped but never change gameplay value. Roaches
            // also keep value.
            bool targetVisualOnly = IsTrinketGroup(groupIndex) || targetIsFloppy;
            ApplyDonorToItem(item, donor, targetVisualOnly, targetIsRoach);
            WKLog.Info("Delusions: held '" + key + "' -> '" + donorKey + "'."
                + (targetIsFloppy ? " (visual only, floppy effect kept)" : IsTrinketGroup(groupIndex) ? " (visual only, effect kept)" : targetIsRoach ? " (value kept)" : string.Empty));
            return true;
        }

        /// <summary>
        /// Copies the donor's functional fields unless the target is visual-only, then sets the
        /// asset, hand, drop and icon from the donor's pristine snapshot where there is one.
        /// Finally it copies the UI image and points the copied modules at the target. Exceptions
        /// are logged and stop the remaining steps.
        /// </summary>
        private static void ApplyDonorToItem(Item target, Item_Object donor, bool visualOnly, bool keepValue)
        {
            try
            {
                if (target == null || donor == null || donor.itemData == null) return;
                Item donorItem = donor.itemData;

                // Saved before the loop, because "worth" is among FunctionalFields and gets
                // overwritten by the donor's; it is put back only when keepValue is set, as for
                // roach rows.
                object savedWorth = WorthField == null ? null : WorthField.GetValue(target);
                // Copy the donor's functional fields; lists are copied so the
                // target does not share them with the donor.
                if (!visualOnly)
                {
                    for (int fi = 0; fi < FunctionalFields.Length; fi++)
                    {
                        FieldInfo fld = typeof(Item).GetField(FunctionalFields[fi], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (fld == null) continue;
                        object value = fld.GetValue(donorItem);
                        IList valueList = value as IList;
                        // Lists get a shallow copy, so both items see the same elements in
                        // separate containers.
                        if (valueList != null) value = CloneList(valueList);
                        fld.SetValue(target, value);
                    }
                    if (keepValue && WorthField != null) WorthField.SetValue(target, savedWorth);
                }

                string donorKey = Key(ItemName(donor));
                ItemVisual donorSnapshot;
                bool hasSnapshot = Pristine.TryGetValue(donorKey, out donorSnapshot);
                // The pristine snapshot is preferred because the donor's live item data may hold
                // another member's visuals after SwapItemData.
                object assetObj = hasSnapshot && donorSnapshot.Asset != null ? donorSnapshot.Asset : (AssetField == null ? null : AssetField.GetValue(donorItem));
                if (AssetField != null && assetObj != null && !visualOnly) AssetField.SetValue(target, assetObj);

                object handObj = hasSnapshot && donorSnapshot.HandItem != null ? donorSnapshot.HandItem : (HandField == null ? null : HandField.GetValue(donorItem));
                // The hand is written even for visual-only targets, while asset and drop are
                // written only when the function is swapped too.
                if (HandField != null && handObj != null) HandField.SetValue(target, handObj);

                object dropObj = hasSnapshot && donorSnapshot.Drop != null ? donorSnapshot.Drop : (DropField == null ? null : DropField.GetValue(donorItem));
                if (DropField != null && dropObj != null && !visualOnly) DropField.SetValue(target, dropObj);

                Sprite spriteObj = hasSnapshot && donorSnapshot.Sprite != null ? donorSnapshot.Sprite : donorItem.normalSprite;
                if (spriteObj != null) target.normalSprite = spriteObj;
                CopyItemImage(target, donorItem);
                RebindModules(target);
            }
            catch (Exception ex) { WKLog.Warn("Delusions donor apply failed: " + ex.Message); }
        }

        private static void ApplyPickupVisuals(Item_Object item, Item_Object donor, bool visualOnly, bool keepValue)
        {
            try
            {
                // The world object first takes the donor prefab's current look through ApplyModel,
                // colliders included; the item data follows.
                Visual target = VisualFrom(item.gameObject);
                Snap donorSnap = SnapFrom(donor.gameObject);
                ApplyModel(target, donorSnap, VisualFrom(donor.gameObject));
                ApplyDonorToItem(item.itemData, donor, visualOnly, keepValue);
            }
            catch (Exception ex) { WKLog.Warn("Delusions pickup visuals failed: " + ex.Message); }
        }

        /// <summary>Points the copied modules' item reference at the target.</summary>
        private static void RebindModules(Item target)
        {
            // After the copy, the module lists are the donor's elements. Each module with a field
            // named "item" whose type accepts the target is set to point at the target. Exceptions
            // are swallowed.
            try
            {
                string[] names = new string[] { "executionModules", "dataModules" };
                for (int n = 0; n < names.Length; n++)
                {
                    FieldInfo fld = typeof(Item).GetField(names[n], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    IList mods = fld == null ? null : fld.GetValue(target) as IList;
                    if (mods == null) continue;
                    for (int i = 0; i < mods.Count; i++)
                    {
                        object m = mods[i];
                        if (m == null) continue;
                        FieldInfo owner = m.GetType().GetField("item", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (owner != null && owner.FieldType.IsInstanceOfType(target)) owner.SetValue(m, target);
                    }
                }
            }
            catch { }
        }

        // Visual identity for skip checks only.
        private static int VisualFingerprint(Item_Object asset)
        {
            // Returns 0 for a null asset. Otherwise the hash starts at 17 and, for each child
            // renderer in order, multiplies by 31 and adds the sprite, mesh and material instance
            // IDs, letting int overflow wrap. Example: one MeshRenderer with mesh 5 and material 7
            // gives (17*31+5)*31+7 = 16499. Results are cached per asset for the rest of the
            // session.
            if (asset == null) return 0;
            int id = asset.GetInstanceID();
            int cached;
            if (Fingerprints.TryGetValue(id, out cached)) return cached;
            int h = 17;
            try
            {
                Renderer[] rs = asset.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    if (r == null) continue;
                    SpriteRenderer sr = r as SpriteRenderer;
                    if (sr != null && sr.sprite != null) h = h * 31 + sr.sprite.GetInstanceID();
                    MeshRenderer mr = r as MeshRenderer;
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mr != null && mf != null && mf.sharedMesh != null) h = h * 31 + mf.sharedMesh.GetInstanceID();
                    if (mr != null && mr.sharedMaterial != null) h = h * 31 + mr.sharedMaterial.GetInstanceID();
                }
            }
            catch { }
            Fingerprints[id] = h;
            return h;
        }

        private static IList CloneList(IList list)
        {
            try
            {
                // Creates an empty list of the same type and copies the elements across. A type
                // without a parameterless constructor, such as an array, makes CreateInstance
                // throw, and the original list is returned.
                IList copy = System.Activator.CreateInstance(list.GetType()) as IList;
                if (copy == null) return list;
                for (int i = 0; i < list.Count; i++) copy.Add(list[i]);
                return copy;
            }
            catch { return list; }
        }

        private static void CopyItemImage(Item target, Item source)
        {
            try
            {
                if (target == null || source == null) return;
                // itemImage is read from both items by reflection, and the target's sprite changes
                // only when the source image has a sprite.
                FieldInfo imageField = typeof(Item).GetField("itemImage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Image targetImage = imageField == null ? null : imageField.GetValue(target) as Image;
                Image sourceImage = imageField == null ? null : imageField.GetValue(source) as Image;
                if (targetImage != null && sourceImage != null && sourceImage.sprite != null)
                    targetImage.sprite = sourceImage.sprite;
            }
            catch { }
        }

        private static bool HandTypeMatches(Item_Object item, Item_Object donor)
        {
            try
            {
                // Compares the hand type of the item's own row prefab, found by key, with the
                // donor's. It returns false when either hand is missing or on any exception, such
                // as a donor without item data.
                Item_Object original = FindOriginalPrefab(item);
                if (original == null || original.itemData == null) return false;
                HandItem targetHand = original.itemData.handItemAsset;
                HandItem donorHand = donor.itemData.handItemAsset;
                return targetHand != null && donorHand != null && targetHand.GetType() == donorHand.GetType();
            }
            catch { return false; }
        }

        private static Item_Object FindOriginalPrefab(Item_Object item)
        {
            // Returns the first prefab in the item's row with the same key, or the item itself
            // when there is none.
            string key = Key(ItemName(item));
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                List<Item_Object> group = GroupPrefabs(GroupIndex(key));
                for (int i = 0; i < group.Count; i++)
                {
                    if (group[i] != null && string.Equals(Key(ItemName(group[i])), key, StringComparison.OrdinalIgnoreCase)) return group[i];
                }
            }
            catch { }
            return item;
        }

        private static int PitonGroupIndex()
        {
            // Returns the first row containing "grapplepiton", or -1.
            for (int i = 0; i < Groups.Length; i++) if (IsPitonGroup(i)) return i;
            return -1;
        }

        // Re-skins a live item with a random group member's model.
        internal static bool RandomizeInstance(Item_Object item)
        {
            // Tries up to five donors from the row and keeps the first whose ApplyModel changes
            // the first sprite, first mesh or first main texture. It logs the new look and returns
            // true. Otherwise it warns once per key and returns false.
            if (item == null) return false;
            string key = Key(ItemName(item));
            if (key == null) return false;
            int groupIndex = GroupIndex(key);
            if (groupIndex < 0) return false;

            List<Item_Object> pool = PrefabsInGroup(groupIndex, key);
            if (pool.Count == 0) return false;

            Visual target = VisualFrom(item.gameObject);
            // The item's own look is kept as its first-seen one before any change, so the scene
            // passes take donors from the original looks.
            if (!Snapshots.ContainsKey(item.gameObject)) Snapshots[item.gameObject] = SnapFrom(item.gameObject);
            // Only the first slot of each kind is compared, so a change limited to other slots
            // counts as no change.
            Sprite beforeSprite = target.Sprites.Count == 0 || target.Sprites[0] == null ? null : target.Sprites[0].sprite;
            Mesh beforeMesh = target.Filters.Count == 0 || target.Filters[0] == null ? null : target.Filters[0].sharedMesh;
            Texture beforeTex = target.Meshes.Count == 0 || target.Meshes[0] == null || target.Meshes[0].sharedMaterial == null ? null : target.Meshes[0].sharedMaterial.mainTexture;

            // Same incremental shuffle as the pickup path, capped at five tries; a pool of three
            // gives at most three.
            for (int tries = 0; tries < pool.Count && tries < 5; tries++)
            {
                int j = UnityEngine.Random.Range(tries, pool.Count);
                Item_Object tmp = pool[tries];
                pool[tries] = pool[j];
                pool[j] = tmp;
                Item_Object donor = pool[tries];
                if (donor == null) continue;

                Visual source = VisualFrom(donor.gameObject);
                Snap snap = SnapFrom(donor.gameObject);
                // ApplyModel writes even when nothing visible changes, and the next try overwrites
                // those writes.
                ApplyModel(target, snap, source);
                Sprite afterSprite = target.Sprites.Count == 0 || target.Sprites[0] == null ? null : target.Sprites[0].sprite;
                Mesh afterMesh = target.Filters.Count == 0 || target.Filters[0] == null ? null : target.Filters[0].sharedMesh;
                Texture afterTex = target.Meshes.Count == 0 || target.Meshes[0] == null || target.Meshes[0].sharedMaterial == null ? null : target.Meshes[0].sharedMaterial.mainTexture;
                bool changed = (afterSprite != beforeSprite) || (afterMesh != beforeMesh) || (afterTex != beforeTex);
                if (changed)
                {
                    WKLog.Info("Delusions: '" + key + "' now looks like '" + Key(ItemName(donor)) + "'.");
                    return true;
                }
            }
            if (!LoggedNoChange.ContainsKey(key))
            {
                LoggedNoChange[key] = true;
                WKLog.Warn("Delusions: no visible change for '" + key + "'.");
            }
            return false;
        }

        // Swaps only the item's sprite.
        internal static bool RandomizeItem(Item item)
        {
            // Changes only the icon. Donors without an icon, or with the same icon, are passed
            // over, for at most five tries.
            if (item == null) return false;
            string key = Key(ItemName(item));
            if (key == null) return false;
            int groupIndex = GroupIndex(key);
            if (groupIndex < 0) return false;

            List<Item_Object> pool = PrefabsInGroup(groupIndex, key);
            if (pool.Count == 0) return false;

            for (int tries = 0; tries < pool.Count && tries < 5; tries++)
            {
                int j = UnityEngine.Random.Range(tries, pool.Count);
                Item_Object tmp = pool[tries];
                pool[tries] = pool[j];
                pool[j] = tmp;
                Item_Object donor = pool[tries];
                if (donor == null || donor.itemData == null || donor.itemData.normalSprite == null) continue;
                if (item.normalSprite == donor.itemData.normalSprite) continue;

                item.normalSprite = donor.itemData.normalSprite;
                WKLog.Info("Delusions: item '" + key + "' sprite -> '" + Key(ItemName(donor)) + "'.");
                return true;
            }
            return false;
        }

        // If indexing found fewer than two members, add loaded ones once per group.
        internal static void RepairGroupMembers(int group)
        {
            // Runs at most once per row, because RepairedGroups.Add returns false on a repeat,
            // even if the row is still short afterwards. A row that already has two or more
            // members is left as it is.
            if (group < 0 || group >= Groups.Length || !RepairedGroups.Add(group)) return;
            List<Item_Object> existing;
            if (PrefabsByGroup.TryGetValue(group, out existing) && existing.Count >= 2) return;
            if (existing == null)
            {
                existing = new List<Item_Object>();
                PrefabsByGroup[group] = existing;
            }
            try
            {
                HashSet<string> want = GroupKeys()[group];
                // FindObjectsOfTypeAll includes inactive objects and loaded prefab assets. Matches
                // are added to the shared row list, so later lookups see them.
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(Item_Object));
                for (int i = 0; i < all.Length; i++)
                {
                    Item_Object io = all[i] as Item_Object;
                    if (io == null || io.itemData == null || existing.Contains(io)) continue;
                    string k = Key(ItemName(io));
                    if (string.IsNullOrEmpty(k) || !want.Contains(k)) continue;
                    existing.Add(io);
                    WKLog.Info("Delusions: group " + group + " repaired with " + io.name + " (" + k + ").");
                }
            }
            catch { }
        }

        private static readonly HashSet<string> LoggedHandSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Hand model only from a donor whose hand type matches the item's own.
        internal static HandItem RandomHandAssetFor(Item item)
        {
            // Collects hand assets from other members whose runtime type equals the item's current
            // hand type and returns one at random. Returns null for piton items, for items outside
            // any row and when no member qualifies.
            if (item == null) return null;
            string key = Key(ItemName(item));
            if (key == null) return null;
            // Piton items keep their own hand.
            if (string.Equals(key, "grapplepiton", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "piton", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "piton_holiday", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "autopiton", StringComparison.OrdinalIgnoreCase)) return null;
            int groupIndex = GroupIndex(key);
            if (groupIndex < 0) return null;
            RepairGroupMembers(groupIndex);
            List<Item_Object> members = GroupPrefabs(groupIndex);
            List<HandItem> pool = new List<HandItem>();
            for (int i = 0; i < members.Count; i++)
            {
                Item_Object prefab = members[i];
                if (prefab == null || prefab.itemData == null) continue;
                string k = Key(ItemName(prefab));
                if (string.IsNullOrEmpty(k) || string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) continue;
                HandItem donorHand = prefab.itemData.handItemAsset;
                // When a member's data has no hand asset, a loaded HandItem whose object name
                // normalizes to the member's key is used instead.
                if (donorHand == null) donorHand = FindLoadedHandPrefab(k);
                if (donorHand == null) continue;
                HandItem targetHand = item.handItemAsset;
                // Compared against the item's current hand asset, which an earlier swap may
                // already have replaced. An item without a hand takes none, and the skip is logged
                // once per key.
                if (targetHand == null || donorHand.GetType() != targetHand.GetType())
                {
                    if (!LoggedHandSkip.Contains(key))
                    {
                        LoggedHandSkip.Add(key);
                        WKLog.Info("Delusions hand: skip '" + key + "' (incompatible hand type '"
                            + donorHand.GetType().Name + "').");
                    }
                    continue;
                }
                pool.Add(donorHand);
            }
            if (pool.Count == 0) return null;
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>
        /// Returns the first loaded HandItem, inactive ones and assets included, whose GameObject
        /// name normalizes to the key; null when none matches.
        /// </summary>
        private static HandItem FindLoadedHandPrefab(string key)
        {
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(HandItem));
                for (int i = 0; i < all.Length; i++)
                {
                    HandItem h = all[i] as HandItem;
                    if (h == null) continue;
                    string k = Key(h.gameObject.name);
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return h;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the first row whose key set holds the key, or -1; a null key throws from the
        /// HashSet lookup.
        /// </summary>
        private static int GroupIndex(string key)
        {
            for (int i = 0; i < Groups.Length; i++)
            {
                if (GroupKeys()[i].Contains(key)) return i;
            }
            return -1;
        }

        private static List<Item_Object> PrefabsInGroup(int group, string selfKey)
        {
            List<Item_Object> members;
            if (!PrefabsByGroup.TryGetValue(group, out members))
            {
                members = new List<Item_Object>();
                try
                {
                    IList all = VanillaAssets.Items();
                    for (int i = 0; all != null && i < all.Count; i++)
                    {
                        Item_Object io = AsItemObject(all[i]);
                        if (io == null) continue;
                        string key = Key(ItemName(io));
                        if (key != null && GroupKeys()[group].Contains(key)) members.Add(io);
                    }
                }
                catch (Exception ex) { WKLog.Warn("Delusions: prefab list failed: " + ex.Message); }
                PrefabsByGroup[group] = members;
            }

            // Returns a new list without the caller's own key each time, so callers may reorder it
            // freely.
            List<Item_Object> result = new List<Item_Object>();
            for (int i = 0; i < members.Count; i++)
            {
                string key = Key(ItemName(members[i]));
                if (key != null && !string.Equals(key, selfKey, StringComparison.OrdinalIgnoreCase)) result.Add(members[i]);
            }
            return result;
        }

        // Write a donor's visual (sprite/texture/mesh) onto every renderer slot.
        private static int ApplyModel(Visual target, Snap donor, Visual donorVisual)
        {
            // Sprites, textures and meshes are each cycled over the donor's lists modulo their
            // length. Example: three sprite slots and two donor sprites get sprites 0, 1, 0. The
            // return value counts the slots written plus the colliders copied.
            int n = 0;
            for (int i = 0; i < target.Sprites.Count; i++)
            {
                SpriteRenderer t = target.Sprites[i];
                if (t == null || donor.Sprites.Count == 0) continue;
                Sprite s = donor.Sprites[i % donor.Sprites.Count];
                if (s == null) continue;
                t.sprite = s;
                n++;
            }
            for (int i = 0; i < target.Meshes.Count; i++)
            {
                Renderer t = target.Meshes[i];
                if (t == null || donor.Textures.Count == 0) continue;
                Texture tex = donor.Textures[i % donor.Textures.Count];
                if (tex == null) continue;
                // Renderer.material gives this renderer its own material instance, so the texture
                // change doesn't reach other objects that shared the material.
                Material m = t.material;
                if (m == null) continue;
                try
                {
                    m.mainTexture = tex;
                    // _BaseMap and _MainTex are common texture property names across shaders; each
                    // is set only when the shader has it.
                    if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                    n++;
                }
                catch { }
            }
            for (int i = 0; i < target.Filters.Count; i++)
            {
                MeshFilter t = target.Filters[i];
                if (t == null || donor.Meshes.Count == 0) continue;
                Mesh m = donor.Meshes[i % donor.Meshes.Count];
                if (m == null) continue;
                t.sharedMesh = m;
                n++;
            }
            n += CopyColliders(target, donorVisual);
            return n;
        }

        // Normalized item key: lower case, no "(clone)" or spaces, known
        // prefixes stripped repeatedly.
        internal static string Key(string name)
        {
            // Example: "Item_Hand_Flaregun(Clone)" becomes "item_hand_flaregun", then loses
            // "item_hand_" to give "flaregun".
            if (string.IsNullOrEmpty(name)) return null;
            string key = name.ToLowerInvariant().Trim().Replace("(clone)", string.Empty).Replace(" ", string.Empty);
            string[] prefixes = new string[]
            {
                "item_object_", "item_object", "world_item_", "item_hands_", "item_hand_", "handitem_", "hand_item_",
                "hands_", "hand_", "item_", "denizen_", "den_", "env_", "ut_", "cl_", "trinket_"
            };
            bool stripped = true;
            // Loops until no prefix matches, so stacked prefixes all come off. Longer prefixes
            // such as "item_hands_" and "item_hand_" are listed before "item_" and "hand_" so they
            // win.
            while (stripped)
            {
                stripped = false;
                for (int i = 0; i < prefixes.Length; i++)
                {
                    if (key.StartsWith(prefixes[i]))
                    {
                        key = key.Substring(prefixes[i].Length);
                        stripped = true;
                        break;
                    }
                }
            }
            // A name made only of prefixes, such as "item_", ends up empty and returns null.
            return string.IsNullOrEmpty(key) ? null : key;
        }
    }
}
