/*
 * Keeps BindingState in step with the trinket picker. Apply resolves by reflection the registry's
 * FindEntryForTrinket, the Entry id field and the picker's selectedTrinkets field. It then
 * installs one postfix on both UI_TrinketPicker.SelectTrinket and DeselectTrinket. After each of
 * those calls, After rebuilds the whole id list from the picker's current selection and passes it
 * to BindingState.SetIds. ReadIds turns each trinket into its registry entry's id or, when the
 * registry has none, matches the trinket's title against BindingDefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TrinketAndBindingFramework;

namespace BrisaVio
{
    /// <summary>
    /// Picks up any selected Evrovia binding (framework or our own) straight from the picker, without needing
    /// Apply/Cancel and without saving it: re-reads the picker's selectedTrinkets after each change.
    /// </summary>
    internal static class PickerSelectionPatch
    {
        private static MethodInfo _findEntry;
        private static FieldInfo _entryId;
        private static FieldInfo _selected;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Resolve runs before the patches so the cached members are ready when After first
                // fires. Any member left unresolved makes ReadIds return null instead of throwing.
                Resolve();
                Patch(harmony, "SelectTrinket");
                Patch(harmony, "DeselectTrinket");
                WKLog.Info("Selection: patched picker select/deselect.");
            }
            catch (Exception e)
            {
                WKLog.Warn("Selection patch failed: " + e.Message);
            }
        }

        private static void Resolve()
        {
            Type tr = typeof(TrinketRegistry);
            _findEntry = tr.GetMethod("FindEntryForTrinket", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            Type ui = AccessTools.TypeByName("UI_TrinketPicker");
            if (ui != null)
            {
                _selected = ui.GetField("selectedTrinkets", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            Type entryType = tr.GetNestedType("Entry", BindingFlags.Public | BindingFlags.NonPublic);
            // GetField without binding flags only finds a public id field.
            _entryId = entryType == null ? null : entryType.GetField("id");
            WKLog.Info("Selection: findEntry=" + (_findEntry != null) + " selected=" + (_selected != null) + " entryId=" + (_entryId != null));
        }

        private static void Patch(Harmony harmony, string methodName)
        {
            try
            {
                Type ui = AccessTools.TypeByName("UI_TrinketPicker");
                Type trinket = AccessTools.TypeByName("Trinket");
                if (ui == null || trinket == null)
                {
                    return;
                }
                // Matched by exact signature with a single Trinket parameter, so overloads taking
                // other parameters are not patched.
                MethodInfo target = ui.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { trinket }, null);
                if (target == null)
                {
                    WKLog.Warn("Selection: UI_TrinketPicker." + methodName + "(Trinket) not found.");
                    return;
                }
                MethodInfo postfix = typeof(PickerSelectionPatch).GetMethod("After",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                WKLog.Info("Selection: patched UI_TrinketPicker." + methodName + ".");
            }
            catch (Exception e)
            {
                WKLog.Warn("Selection: patch " + methodName + " failed: " + e.Message);
            }
        }

        private static void After(object __instance)
        {
            try
            {
                List<string> ids = ReadIds(__instance);
                // A null list leaves BindingState untouched, while an empty list clears every
                // selected id.
                if (ids == null)
                {
                    return;
                }
                BindingState.SetIds(ids);
                WKLog.Info("Selection: ids = " + (ids.Count == 0 ? "(none)" : string.Join(", ", ids.ToArray())));
            }
            catch (Exception e)
            {
                WKLog.Warn("Selection: read failed: " + e.Message);
            }
        }

        /// <summary>
        /// The ids of the picker's current selection, also read by BindingState; null when the
        /// picker or the members it needs are missing.
        /// </summary>
        internal static List<string> ReadIds(object picker)
        {
            if (picker == null || _selected == null || _findEntry == null || _entryId == null)
            {
                return null;
            }
            IEnumerable selected = _selected.GetValue(picker) as IEnumerable;
            if (selected == null)
            {
                return null;
            }
            List<string> ids = new List<string>();
            foreach (object trinket in selected)
            {
                if (trinket == null)
                {
                    continue;
                }
                // A null entry means the trinket is not registered with the framework, so its
                // title is checked instead.
                object entry = _findEntry.Invoke(null, new object[] { trinket });
                if (entry == null)
                {
                    FieldInfo titleField = trinket.GetType().GetField("title", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    string title = titleField == null ? null : titleField.GetValue(trinket) as string;
                    if (!string.IsNullOrEmpty(title))
                    {
                        // The title comparison ignores case and takes the first matching
                        // definition. A trinket with no title, or a title with no match, adds
                        // nothing.
                        for (int d = 0; d < BindingDefs.All.Length; d++)
                        {
                            if (string.Equals(BindingDefs.All[d].Title, title, StringComparison.OrdinalIgnoreCase))
                            {
                                ids.Add(BindingDefs.All[d].Id);
                                break;
                            }
                        }
                    }
                    continue;
                }
                string id = _entryId.GetValue(entry) as string;
                // Entries with a null or empty id are skipped, so the list can be shorter than the
                // selection. Duplicates are kept.
                if (!string.IsNullOrEmpty(id))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }
    }
}
