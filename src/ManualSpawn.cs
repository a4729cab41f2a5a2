/*
 * Instantiates a prefab at a random spot within radius of the player and drops it onto whatever
 * surface lies below, logging under the caller-given owner name.
 */
using System;
using UnityEngine;

namespace BrisaVio
{
    internal static class ManualSpawn
    {
        internal static GameObject NearPlayer(GameObject prefab, ENT_Player player, float radius, string owner)
        {
            if (prefab == null || player == null) return null;
            try
            {
                // The sphere offset is flattened, so the horizontal distance from the player is at
                // most radius.
                Vector3 offset = UnityEngine.Random.insideUnitSphere * radius;
                offset.y = 0f;
                Vector3 pos = player.transform.position + offset;
                pos.y += 4f;
                RaycastHit hit;
                // Casts down 30 m from 4 m above the point, ignoring triggers; on a miss the
                // object stays 4 m up.
                if (Physics.Raycast(pos, Vector3.down, out hit, 30f, ~0, QueryTriggerInteraction.Ignore))
                    pos = hit.point + Vector3.up * 0.2f;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                WKLog.Info(owner + ": spawned " + prefab.name + " near the player.");
                return go;
            }
            catch (Exception ex)
            {
                WKLog.Warn(owner + ": spawn failed: " + ex.Message);
            }
            return null;
        }
    }
}
