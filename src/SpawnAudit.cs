/*
 * For each of five DenizenCatalog pools, logs the pool's size and prefab names, with "?" for a
 * null entry and "none" for an empty pool. It then logs how many spawns ModSpawnRegistry tracks.
 * Any exception ends the audit with a single warning, so later pools may go unlogged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaVio
{
    // Logs the denizen spawn pools (F9).
    internal static class SpawnAudit
    {
        private static readonly string[] Pools =
        {
            DenizenCatalog.Infected, DenizenCatalog.Spooky, DenizenCatalog.Small, DenizenCatalog.Face, DenizenCatalog.Remains
        };

        internal static void LogPools()
        {
            try
            {
                for (int i = 0; i < Pools.Length; i++)
                {
                    List<GameObject> pool = DenizenCatalog.Get(Pools[i]);
                    string[] names = new string[pool.Count];
                    for (int j = 0; j < pool.Count; j++) names[j] = pool[j] == null ? "?" : pool[j].name;
                    WKLog.Info("Spawn pool " + Pools[i] + " (" + pool.Count + "): " + (pool.Count == 0 ? "none" : string.Join(", ", names)) + ".");
                }
                WKLog.Info("Spawn registry: " + ModSpawnRegistry.Count + " tracked spawn(s).");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Spawn audit failed: " + ex.Message);
            }
        }
    }
}
