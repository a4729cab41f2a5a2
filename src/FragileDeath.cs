/*
 * Gives the Fragile binding a reflection probe for whether a level is loading, and a player kill
 * throttled to one a second by unscaled time.
 */
using System.Reflection;
using UnityEngine;

namespace BrisaVio
{
	internal static class FragileDeath
	{
		private static float _lastAt = -10f;

		internal static bool IsLevelLoading()
		{
			try
			{
				System.Type worldLoader = HarmonyLib.AccessTools.TypeByName("WorldLoader");
				if (worldLoader == null) return false;
				FieldInfo instance = worldLoader.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				object loader = instance == null ? null : instance.GetValue(null);
				// A loader type with no live instance counts as loading, while any reflection
				// failure counts as not loading.
				if (loader == null) return true;
				FieldInfo inNewLevel = worldLoader.GetField("inNewLevel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				return inNewLevel != null && (bool)inNewLevel.GetValue(loader);
			}
			catch { return false; }
		}

		/// <summary>Damage death, at most once per second.</summary>
		internal static void Kill(ENT_Player player)
		{
			if (player == null || player.IsDead()) return;
			if (Time.unscaledTime - _lastAt < 1f) return;
			// The time is stamped before the damage, so a failed attempt still blocks retries: a
			// kill at 10.2 blocks further calls until 11.2.
			_lastAt = Time.unscaledTime;
			try
			{
				RunTimers.ApplyDamage(player, 999999f);
			}
			catch (System.Exception e)
			{
				WKLog.Warn("Fragile damage death failed: " + e.Message);
			}
		}
	}
}
