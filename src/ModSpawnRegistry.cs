/*
 * Keeps a bounded list of spawned GameObjects so callers can test whether a point is far enough
 * from all of them. Register adds objects and IsClear checks distances. Both of them, and Count,
 * first prune entries that Unity reports as destroyed. Reset empties the list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    internal static class ModSpawnRegistry
    {
        private const int MaxTracked = 64;
        internal static int Count { get { Prune(); return Tracked.Count; } }

        internal static void Register(GameObject spawned)
        {
            if (spawned == null)
            {
                return;
            }
            Prune();
            if (Tracked.Contains(spawned))
            {
                return;
            }
            // At 64 entries the oldest one (index 0) is dropped before the new one is added, so
            // the list never grows past MaxTracked.
            if (Tracked.Count >= MaxTracked)
            {
                Tracked.RemoveAt(0);
            }
            Tracked.Add(spawned);
        }

        internal static bool IsClear(Vector3 point, float minDistance)
        {
            Prune();
            // Squared distances avoid a square root. For example, minDistance 3 gives sqrMin 9, so
            // an object 2.9 units away (8.41) makes the point not clear.
            float sqrMin = minDistance * minDistance;
            for (int i = 0; i < Tracked.Count; i++)
            {
                GameObject spawned = Tracked[i];
                if (spawned == null)
                {
                    continue;
                }
                if ((spawned.transform.position - point).sqrMagnitude < sqrMin)
                {
                    return false;
                }
            }
            return true;
        }

        internal static void Reset()
        {
            Tracked.Clear();
        }

        private static void Prune()
        {
            // Unity's overloaded == treats destroyed objects as null. Walking backwards keeps
            // RemoveAt from shifting entries that have not been visited yet.
            for (int i = Tracked.Count - 1; i >= 0; i--)
            {
                if (Tracked[i] == null)
                {
                    Tracked.RemoveAt(i);
                }
            }
        }

        private static readonly List<GameObject> Tracked = new List<GameObject>();
    }
}
