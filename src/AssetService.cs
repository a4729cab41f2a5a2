using System;
using System.Collections;
using UnityEngine;

namespace BrisaVio
{
    // Prefabs by exact name (ignoring case) from the asset database, else null.
    internal static class AssetService
    {
        // The database entry itself (an item prefab's component carries its itemData), as
        // ItemGrantService and PitonReplacement expect.
        internal static UnityEngine.Object GetItem(string name)
        {
            return Find(VanillaAssets.Items(), name);
        }

        // Entities first, then denizens, then items.
        internal static GameObject GetPrefab(string name)
        {
            UnityEngine.Object found = Find(VanillaAssets.Entities(), name);
            if (found == null) found = Find(VanillaAssets.Denizens(), name);
            if (found == null) found = Find(VanillaAssets.Items(), name);
            return VanillaAssets.AsGameObject(found);
        }

        private static UnityEngine.Object Find(IList list, string name)
        {
            if (list == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    GameObject go = VanillaAssets.AsGameObject(list[i]);
                    if (go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase)) return list[i] as UnityEngine.Object;
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("AssetService: lookup of " + name + " failed: " + ex.Message);
            }
            return null;
        }
    }
}
