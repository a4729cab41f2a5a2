/*
 * Polls every half second while Fragile is on and kills the living player once per fatal level.
 * The kill comes half a second after a fatal level name or fatal zone is first seen, and leaving
 * fatal ground or turning the binding off re-arms it.
 */
using UnityEngine;

namespace BrisaVio
{
	/// <summary>When M_Level enters a fatal range, kill once after brief grace (never at spawn).</summary>
	internal class FragileLevelKiller : MonoBehaviour
	{
		internal static FragileLevelKiller Instance;

		private string _level = string.Empty;
		private bool _killedForLevel;
		private float _nextCheck;
		private float _killAt = -1f;

		private void Awake() { Instance = this; }

		private void Update()
		{
			try
			{
				if (Time.unscaledTime < _nextCheck) return;
				_nextCheck = Time.unscaledTime + 0.5f;

				if (!BindingState.IsActive("evrovia_fragile")) { _level = string.Empty; _killedForLevel = false; return; }

				ENT_Player player = ENT_Player.GetPlayer();
				if (player == null || player.IsDead()) return;

				string current = MassForms.CurrentLevelName();
				bool fatal = FragileHotZoneDeath.IsFatalLevel(current) || FragileHotZoneDeath.IsPlayerInFatalZone(player);
				if (!fatal)
				{
					_level = current ?? string.Empty;
					_killedForLevel = false;
					return;
				}

				// A fatal zone with no level name is keyed as fatal-zone, so it gets its own
				// one-kill slot.
				if (string.IsNullOrEmpty(current)) current = "fatal-zone";
				if (!string.Equals(current, _level, System.StringComparison.OrdinalIgnoreCase))
				{
					_level = current;
					_killedForLevel = false;
					// With polling every 0.5 s, the kill usually lands on the next poll, about
					// half a second after entry.
					_killAt = Time.unscaledTime + 0.5f;
					WKLog.Info("Fragile: entered fatal level range " + current + ".");
				}

				if (_killedForLevel) return;
				if (Time.unscaledTime < _killAt) return;

				_killedForLevel = true;
				FragileDeath.Kill(player);
				WKLog.Info("Fragile: fatal level death executed in " + current + ".");
			}
			catch {}
		}
	}
}
