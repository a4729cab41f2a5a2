using System;
using System.Collections;
using UnityEngine;

namespace BrisaVio
{
    // Prefabs by exact name (ignoring case) from the asset database, else null.
    internal static class AssetService
    {
        internal static UnityEngine.Object GetItem(string name)
        {
            return Find(VanillaAssets.Items(), name);
        }

        // Entities first, then denizens, then items.
        internal static GameObject GetPrefab(string name)
        {
            GameObject go = Find(VanillaAssets.Entities(), name);
            if (go == null) go = Find(VanillaAssets.Denizens(), name);
            if (go == null) go = Find(VanillaAssets.Items(), name);
            return go;
        }

        private static GameObject Find(IList list, string name)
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
                    if (go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase)) return go;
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
