/*
 * Refills recognised artifact items while DelusionsEffect.ActiveForHooks is set. Apply first
 * rewrites the item's data strings: resource keys become "999999", strain and timer keys become
 * "0", and "flipped" becomes "false". It then uses reflection to walk the item's module lists,
 * zeroing cooldown and timestamp fields and copying max values into charge and uses fields. Each
 * helper catches its own exceptions, so one failure skips only that helper's remaining work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace BrisaVio
{
    internal static class DelusionsArtifactState
    {
        /// <summary>
        /// Matching ignores case, so "Artifact_Rapier" also counts as an artifact.
        /// </summary>
        private static readonly HashSet<string> ArtifactKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "artifact_evaglove",
            "artifact_rapier",
            "artifact_remote",
            "artifact_translocator",
            "artifact_timepiece",
            "artifact_rebar_return"
        };
        private static readonly string[] FullDataKeys = { "charge", "uses", "stamina", "ammo", "health", "capacity", "fuel" };
        private static readonly string[] EmptyDataKeys = { "strain", "timer", "cooldown", "heat", "recharge", "overcharge" };

        internal static void Apply(Item item)
        {
            if (item == null || !DelusionsEffect.ActiveForHooks) { return; }
            // The prefab name takes priority, and the display name is used only when the prefab
            // name is null or empty.
            string itemKey = string.IsNullOrEmpty(item.prefabName) ? item.itemName : item.prefabName;
            string key = DelusionsEffect.Key(itemKey);
            // If normalisation yields null or empty, or the key is not in the set, nothing is
            // changed.
            if (string.IsNullOrEmpty(key) || !ArtifactKeys.Contains(key)) { return; }

            for (int i = 0; i < FullDataKeys.Length; i++) { Fill(item, FullDataKeys[i], "999999"); }
            for (int i = 0; i < EmptyDataKeys.Length; i++) { Fill(item, EmptyDataKeys[i], "0"); }
            Fill(item, "flipped", "false");
            // This runs after the data strings, so module fields are adjusted last.
            ResetModules(item);
        }

        private static void Fill(Item item, string dataKey, string value)
        {
            try
            {
                // Only patch artifacts with the exact field already present on the live object.
                string existing = item.GetFirstDataStringByType(dataKey, false);
                // Null means the key is absent, so no new entry is created; an existing empty
                // string is still overwritten.
                if (existing == null) { return; }
                item.SetFirstDataStringsofType(dataKey, value);
            }
            catch { }
        }

        private static void ResetModules(Item item)
        {
            try
            {
                // Load/charge/timer modules keep their own fields, so restore any shared state on each module.
                string[] names = { "executionModules", "dataModules" };
                for (int i = 0; i < names.Length; i++)
                {
                    // If either field is missing, or its value is not an IList, that list is
                    // skipped and the other one is still processed.
                    FieldInfo field = typeof(Item).GetField(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    IList modules = field == null ? null : field.GetValue(item) as IList;
                    for (int j = 0; modules != null && j < modules.Count; j++)
                    {
                        object module = modules[j];
                        if (module != null) { ResetModule(module); }
                    }
                }
            }
            catch { }
        }

        private static void ResetModule(object module)
        {
            try
            {
                Type type = module.GetType();
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    string name = field.Name.ToLowerInvariant();
                    // Matching is on substrings of the lowercased name, so a field such as
                    // "lastUseTime" or "cooldownEnd" is zeroed.
                    if (name.Contains("cooldown") || name.Contains("rechargestart") || name.Contains("nextuse") || name.Contains("lastuse") || name.Contains("nexthit")) { SetNumber(module, field, 0f); }
                    else if (name == "charge" || name == "uses" || name == "currentcharge" || name == "currentuses")
                    {
                        // Builds the max field name from the field's own name, so "charge" looks up
                        // "maxCharge" and "currentUses" looks up "maxCurrentUses". Field lookup is
                        // case-sensitive.
                        FieldInfo maxField = type.GetField("max" + char.ToUpperInvariant(field.Name[0]) + field.Name.Substring(1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // If the max field's type cannot be assigned to the current field,
                        // SetValue throws. The catch then abandons the rest of this module's
                        // fields.
                        if (maxField != null) { field.SetValue(module, maxField.GetValue(module)); }
                    }
                }
            }
            catch { }
        }

        private static void SetNumber(object module, FieldInfo field, float value)
        {
            try
            {
                // Fields of any other type, such as long, are left unchanged. For int, (int)0f
                // gives 0.
                if (field.FieldType == typeof(float)) { field.SetValue(module, value); }
                else if (field.FieldType == typeof(int)) { field.SetValue(module, (int)value); }
                else if (field.FieldType == typeof(double)) { field.SetValue(module, (double)value); }
            }
            catch { }
        }
    }
}
