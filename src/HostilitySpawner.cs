/*
 * Spawns up to eight denizens per run for Hostility from Periphery. Begin arms it with the player,
 * the first attempt comes eight seconds later, and Update then tries every 30 seconds while the
 * player is outside safe areas. End stops it until the next Begin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaVio
{
	/// <summary>
	/// Hostility from Periphery: while the binding is live and the player is outside
	/// safe areas, spawn one denizen every 30 seconds, up to 8 per run.
	/// </summary>
	internal class HostilitySpawner : MonoBehaviour
	{
		private const float Interval = 30f;
		private const int MaxSpawns = 8;

		internal static HostilitySpawner Instance;

		private ENT_Player _player;
		private bool _active;
		private float _next;
		private int _spawned;
		private bool _loggedSafe;

		private void Awake() { Instance = this; }

		internal void Begin(ENT_Player player)
		{
			_player = player;
			_active = BindingState.IsActive("evrovia_hostility_from_periphery");
			_next = Time.unscaledTime + 8f;
			_spawned = 0;
			if (!_active) return;
			List<GameObject> roster = DenizenCatalog.Get(DenizenCatalog.Small);
			WKLog.Info("Hostility: small denizen pool = " + roster.Count + ", max " + MaxSpawns + " spawns.");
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
			// The timer advances before the safe check, so a skipped attempt waits a full 30
			// seconds.
			_next = Time.unscaledTime + Interval;

			if (MassForms.InSafeArea())
			{
				if (!_loggedSafe)
				{
					_loggedSafe = true;
					WKLog.Info("Hostility: waiting for a non-safe area before spawning.");
				}
				return;
			}
			// Reset so the waiting message is logged again on the next safe stretch.
			_loggedSafe = false;

			// Hostility roster first; stock small as fallback.
			List<GameObject> pool = DenizenNames.ResolveAll(DenizenNames.Hostility);
			if (pool.Count == 0) pool = DenizenCatalog.Get(DenizenCatalog.Small);
			if (pool.Count == 0) return;
			GameObject go = pool[Random.Range(0, pool.Count)];
			string n = go.name.ToLowerInvariant();
			// Names containing gasbag are spawned as flying.
			bool flying = n.Contains("gasbag");
			GameObject spawned = SpawnVolume.SpawnFree(go, _player, "HFP", flying);
			if (spawned != null)
			{
				// Only successful spawns count toward the cap of eight, so a failed attempt costs
				// an interval but not a slot.
				_spawned++;
			}
		}
	}
}
