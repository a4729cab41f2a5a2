using System;
using System.Collections.Generic;

namespace BrisaVio
{
    // The active binding ids: set from the picker's selection, read by every effect. The set is
    // kept from the picker into the run.
    internal static class BindingState
    {
        private static readonly HashSet<string> Active = new HashSet<string>();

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

        // Postfix on UI_TrinketPicker.UpdateTrinketActivation: the selection is read by the same
        // code as PickerSelectionPatch's, so selection and activation agree.
        private static void RefreshFromPicker(object __instance)
        {
            try
            {
                List<string> ids = PickerSelectionPatch.ReadIds(__instance);
                if (ids != null) SetIds(ids);
            }
            catch (Exception e)
            {
                WKLog.Warn("Bindings: picker read failed: " + e.Message);
            }
        }
    }
}
