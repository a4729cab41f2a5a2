using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TrinketAndBindingFramework;

namespace BrisaVio
{
    // The active binding ids: set from the picker's selection, read by every effect. The set is
    // kept from the picker into the run.
    internal static class BindingState
    {
        private static readonly HashSet<string> Active = new HashSet<string>();
        private static MethodInfo _findEntry;
        private static FieldInfo _entryId;
        private static FieldInfo _selected;
        private static bool _resolved;

        internal static void Init()
        {
            Active.Clear();
        }

        // Replaces the whole set; null or empty ids are skipped.
        internal static void SetIds(List<string> ids)
        {
            Active.Clear();
            if (ids == null)
            {
                return;
            }
            for (int i = 0; i < ids.Count; i++)
            {
                if (!string.IsNullOrEmpty(ids[i])) Active.Add(ids[i]);
            }
        }

        internal static bool IsActive(string id)
        {
            return id != null && Active.Contains(id);
        }

        // Active titles in BindingDefs order, "none" when nothing is active.
        internal static string Describe()
        {
            List<string> titles = new List<string>();
            for (int i = 0; i < BindingDefs.All.Length; i++)
            {
                if (Active.Contains(BindingDefs.All[i].Id)) titles.Add(BindingDefs.All[i].Title);
            }
            return titles.Count == 0 ? "none" : string.Join(", ", titles.ToArray());
        }

        /// <summary>
        /// Postfix on UI_TrinketPicker.UpdateTrinketActivation. Reads selectedTrinkets the way
        /// PickerSelectionPatch does (registry entry id, else the title against BindingDefs,
        /// ignoring case), so selection and activation agree. Logs only when the set changes.
        /// </summary>
        private static void RefreshFromPicker(object __instance)
        {
            try
            {
                Resolve();
                if (__instance == null || _selected == null || _findEntry == null || _entryId == null)
                {
                    return;
                }
                IEnumerable selected = _selected.GetValue(__instance) as IEnumerable;
                if (selected == null)
                {
                    return;
                }
                List<string> ids = new List<string>();
                foreach (object trinket in selected)
                {
                    string id = IdOf(trinket);
                    if (!string.IsNullOrEmpty(id)) ids.Add(id);
                }
                if (Active.SetEquals(ids))
                {
                    return;
                }
                SetIds(ids);
                WKLog.Info("Bindings: active = " + Describe() + ".");
            }
            catch (Exception e)
            {
                WKLog.Warn("Bindings: picker read failed: " + e.Message);
            }
        }

        private static string IdOf(object trinket)
        {
            if (trinket == null)
            {
                return null;
            }
            object entry = _findEntry.Invoke(null, new object[] { trinket });
            if (entry != null)
            {
                return _entryId.GetValue(entry) as string;
            }
            FieldInfo titleField = trinket.GetType().GetField("title", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            string title = titleField == null ? null : titleField.GetValue(trinket) as string;
            if (string.IsNullOrEmpty(title))
            {
                return null;
            }
            for (int d = 0; d < BindingDefs.All.Length; d++)
            {
                if (string.Equals(BindingDefs.All[d].Title, title, StringComparison.OrdinalIgnoreCase)) return BindingDefs.All[d].Id;
            }
            return null;
        }

        // Resolved once, by the same names PickerSelectionPatch uses.
        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }
            _resolved = true;
            Type tr = typeof(TrinketRegistry);
            _findEntry = tr.GetMethod("FindEntryForTrinket", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            Type entryType = tr.GetNestedType("Entry", BindingFlags.Public | BindingFlags.NonPublic);
            _entryId = entryType == null ? null : entryType.GetField("id");
            Type ui = AccessTools.TypeByName("UI_TrinketPicker");
            _selected = ui == null ? null : ui.GetField("selectedTrinkets", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }
}
