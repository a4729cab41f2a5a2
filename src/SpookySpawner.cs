/*
 * A MonoBehaviour that, between Begin and End, spawns up to MaxSpawns randomly picked spooky
 * denizen prefabs near the player through SpawnVolume.SpawnFree. Begin reads the binding state
 * once and schedules the first attempt; Update then tries once per Interval of unscaled time and
 * skips safe areas.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaVio
{
    // Spooky Time: periodically drops denizen masks around the player. Masks
    // are denizens tagged "spooky" in the denizen database.
    internal class SpookySpawner : MonoBehaviour
    {
        /// <summary>
        /// Set to the most recently awakened SpookySpawner.
        /// </summary>
        internal static SpookySpawner Instance;

        private ENT_Player _player;
        /// <summary>
        /// Read from BindingState only in Begin, so a change to the binding takes effect at the
        /// next Begin; End and an empty mask pool also clear it.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Unscaled time of the next attempt.
        /// </summary>
        private float _next;
        /// <summary>
        /// Counts successful spawns only; a failed SpawnFree does not use up the cap.
        /// </summary>
        private int _spawned;
        /// <summary>
        /// Limits the safe-area message to one line per continuous stay in a safe area.
        /// </summary>
        private bool _loggedSafe;

        private const float Interval = 20f;
        private const int MaxSpawns = 10;

        private void Awake()
        {
            Instance = this;
        }

        internal void Begin(ENT_Player player)
        {
            _player = player;
            _active = BindingState.IsActive("evrovia_spooky_time");
            // The first attempt comes 6 seconds after Begin: Begin at 100 tries at 106, then 126,
            // 146 and so on.
            _next = Time.unscaledTime + 6f;
            _spawned = 0;
            if (_active)
                WKLog.Info("Spooky Time: masks will appear anywhere (pool=" + DenizenCatalog.Get(DenizenCatalog.Spooky).Count + ", max " + MaxSpawns + ").");
        }

        internal void End()
        {
            _player = null;
            _active = false;
        }

        private void Update()
        {
            if (!_active || _player == null || _spawned >= MaxSpawns) return;
            if (Time.unscaledTime < _next) return;
            // The next time is set before the safe-area and spawn checks, so a blocked or failed
            // attempt still waits the full 20 seconds.
            _next = Time.unscaledTime + Interval;

            // No spawns while the player is in a safe area.
            if (MassForms.InSafeArea())
            {
                if (!_loggedSafe) { _loggedSafe = true; WKLog.Info("Spooky Time: waiting for a non-safe area before spawning."); }
                return;
            }

            _loggedSafe = false;
            List<GameObject> masks = DenizenCatalog.Get(DenizenCatalog.Spooky);
            // An empty pool switches the spawner off until the next Begin, instead of warning
            // every interval.
            if (masks.Count == 0) { WKLog.Warn("Spooky Time: no mask prefab in the denizen database."); _active = false; return; }

            // The int overload of Random.Range excludes the upper bound, so indices 0 to Count - 1
            // are all possible.
            GameObject pick = masks[Random.Range(0, masks.Count)];
            // roomy is false, so masks get the lenient room check and no relaxed fallback.
            if (SpawnVolume.SpawnFree(pick, _player, "Spooky Time", false) != null) _spawned++;
        }
    }
}
