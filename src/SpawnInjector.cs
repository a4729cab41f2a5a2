using System.Collections.Generic;
using UnityEngine;

namespace BrisaVio
{
    // Infected: a throttled spawner of infected denizens, ticked by RuntimeEffects. One grows on a
    // wall near the player every 25 s outside safe areas, up to 6 per run.
    internal static class SpawnInjector
    {
        private const float Interval = 25f;
        private const int MaxSpawns = 6;

        private static ENT_Player _player;
        private static float _next;
        private static int _spawned;
        private static bool _loggedSafe;

        internal static void Tick()
        {
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null) return;
            // A new player is a new run: the count and the schedule start over, the first spawn
            // 10 s later.
            if (!ReferenceEquals(player, _player))
            {
                _player = player;
                _spawned = 0;
                _loggedSafe = false;
                _next = Time.unscaledTime + 10f;
                WKLog.Info("Infected: infected denizens will grow on the walls (pool=" + Pool().Count + ", max " + MaxSpawns + ").");
            }
            if (_spawned >= MaxSpawns || Time.unscaledTime < _next) return;
            // Booked before the checks, as the other spawners do: a blocked or failed attempt
            // waits a full Interval.
            _next = Time.unscaledTime + Interval;

            if (MassForms.InSafeArea())
            {
                if (!_loggedSafe) { _loggedSafe = true; WKLog.Info("Infected: waiting for a non-safe area before spawning."); }
                return;
            }
            _loggedSafe = false;

            List<GameObject> pool = Pool();
            if (pool.Count == 0) return;
            GameObject pick = pool[Random.Range(0, pool.Count)];
            if (SpawnVolume.SpawnOnSurface(pick, player, "Infected") != null) _spawned++;
        }

        // The named infected roster first; the catalogue's infected set as fallback.
        private static List<GameObject> Pool()
        {
            List<GameObject> pool = DenizenNames.ResolveAll(DenizenNames.Infected);
            return pool.Count > 0 ? pool : DenizenCatalog.Get(DenizenCatalog.Infected);
        }
    }
}
