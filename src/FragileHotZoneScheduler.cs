/*
 * Kills the player on fatal levels. A postfix on level spawn, active under Fragile, schedules a
 * kill three seconds out, and the scheduler carries it out only if the player is alive and the
 * current level name is still fatal. FragileHotZoneDeath decides fatality by level name and caches
 * the bounds and origins of loaded fatal levels, so callers can test the player's position. Level
 * data is read by reflection, and failures fall back to no kill or no zone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaVio
{
	/// <summary>Delayed fatal-level death; runs only if the current level is still fatal.</summary>
	internal class FragileHotZoneScheduler : MonoBehaviour
	{
		internal static FragileHotZoneScheduler Instance;

		private float _at = -1f;
		private bool _killedThisRun;

		private void Awake() { Instance = this; }

		internal static void Schedule()
		{
			// Only one death can be pending at a time, and at most one kill runs per run; a
			// pending time blocks further scheduling until Update clears it.
			if (Instance == null || Instance._at > 0f || Instance._killedThisRun) return;
			Instance._at = Time.unscaledTime + 3f;
			WKLog.Info("Fragile: fatal level death scheduled in 3s.");
		}

		private void Update()
		{
			try
			{
				if (!RunContext.InRun)
				{
					// Outside a run a pending death is dropped and the per-run flag resets, so the
					// next run starts untouched and can kill again.
					_at = -1f;
					_killedThisRun = false;
					return;
				}

				// A negative _at means nothing is pending.
				if (_at < 0f || Time.unscaledTime < _at) return;

				ENT_Player player = ENT_Player.GetPlayer();
				if (player == null || player.IsDead()) { _at = -1f; return; }

				string level = MassForms.CurrentLevelName();
				// The level is rechecked when the death is due, so leaving the fatal level within
				// the three seconds cancels the kill, as a dead or missing player does above.
				if (string.IsNullOrEmpty(level) || !FragileHotZoneDeath.IsFatalLevel(level))
				{
					_at = -1f;
					return;
				}

				_at = -1f;
				// Set before Kill, so even if FragileDeath's one-second throttle skips the damage,
				// this run schedules no more deaths.
				_killedThisRun = true;
				FragileDeath.Kill(player);
				WKLog.Info("Fragile: fatal level death executed in " + level + ".");
			}
			catch (System.Exception e)
			{
				// A failure clears the pending death rather than retrying it every frame.
				_at = -1f;
				WKLog.Warn("Fragile: fatal level death failed: " + e.Message);
			}
		}
	}

	internal static class FragileHotZoneDeath
	{
		private static readonly List<Bounds> FatalBounds = new List<Bounds>();
		private static readonly List<Vector3> FatalPositions = new List<Vector3>();
		private static float _boundsUntil;

		internal static bool IsPlayerInFatalZone(ENT_Player player)
		{
			if (player == null) return false;
			try
			{
				// The cache is rebuilt at most every five seconds; between rebuilds, calls test
				// the player against the cached lists.
				if (Time.unscaledTime >= _boundsUntil)
				{
					_boundsUntil = Time.unscaledTime + 5f;
					FatalBounds.Clear();
					FatalPositions.Clear();

					System.Type mLevel = HarmonyLib.AccessTools.TypeByName("M_Level");
					if (mLevel != null)
					{
						System.Collections.IList levels = LoadedLevels();
						if (levels != null)
						{
							for (int i = 0; i < levels.Count; i++)
							{
								Component level = levels[i] as Component;
								if (level == null) continue;
								string name = ReadLevelName(level);
								if (!IsFatalLevel(name)) continue;

								System.Reflection.FieldInfo boundsField = mLevel.GetField("levelBounds",
									System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
								object boundsObj = boundsField == null ? null : boundsField.GetValue(level);
								if (boundsObj is Bounds b)
								{
									// Bounds of near-zero size are skipped: a cube 0.05 wide has a
									// squared size of 0.0075, which is below 0.01.
									if (b.size.sqrMagnitude > 0.01f) FatalBounds.Add(b);
								}
								// Each fatal level's origin is kept even without usable bounds, as
								// a fallback test.
								FatalPositions.Add(level.transform.position);
							}
						}
					}
				}

				Vector3 p = player.transform.position;
				for (int i = 0; i < FatalBounds.Count; i++)
					if (FatalBounds[i].Contains(p)) return true;
				for (int i = 0; i < FatalPositions.Count; i++)
					if (Vector3.Distance(p, FatalPositions[i]) < 25f) return true;
			}
			catch {}
			// Any reflection or scene error reads as not being in a fatal zone.
			return false;
		}

		private static System.Collections.IList LoadedLevels()
		{
			try
			{
				System.Type worldLoaderType = HarmonyLib.AccessTools.TypeByName("WorldLoader");
				if (worldLoaderType == null) return null;
				System.Reflection.FieldInfo instanceField = worldLoaderType.GetField("instance",
					System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				object loader = instanceField == null ? null : instanceField.GetValue(null);
				if (loader == null) return null;
				System.Reflection.FieldInfo levelsField = worldLoaderType.GetField("levels",
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				// Returns null whenever the loader type, its instance or its levels field cannot
				// be read, or when the field is not a list.
				return levelsField == null ? null : levelsField.GetValue(loader) as System.Collections.IList;
			}
			catch { return null; }
		}

		private static string ReadLevelName(Component level)
		{
			try
			{
				System.Reflection.FieldInfo f = level.GetType().GetField("levelName",
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				return f == null ? null : f.GetValue(level) as string;
			}
			catch { return null; }
		}

		internal static bool IsFatalLevel(string name)
		{
			if (string.IsNullOrEmpty(name)) return false;
			// Matching is a case-insensitive substring test, so any name containing hotzone
			// matches. The two skip patterns also contain hotzone, which leaves
			// diver_to_nest_intro as the only other independent case.
			string l = name.ToLowerInvariant();
			return l.Contains("hotzone") || l.Contains("skip_to_hotzone") ||
				l.Contains("i4_skip_to_hotzone") || l.Contains("diver_to_nest_intro");
		}

	internal static void Apply(HarmonyLib.Harmony harmony)
	{
		try
		{
			System.Reflection.MethodInfo spawn = HarmonyLib.AccessTools.Method("M_Level:OnSpawn");
			if (spawn == null) { WKLog.Warn("Fragile: M_Level.OnSpawn not found."); return; }
			System.Reflection.MethodInfo post = typeof(FragileHotZoneDeath).GetMethod("AfterSpawn",
				System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
			// Patched as a postfix, so it runs after each level's OnSpawn completes.
			harmony.Patch(spawn, postfix: new HarmonyLib.HarmonyMethod(post));
			WKLog.Info("Fragile: fatal-level patch applied (delayed).");
		}
		catch (System.Exception e) { WKLog.Warn("Fragile: fatal-level patch failed: " + e.Message); }
	}

	private static void AfterSpawn(object __instance)
	{
		try
		{
			if (__instance == null || !BindingState.IsActive("evrovia_fragile")) return;
			System.Reflection.FieldInfo levelNameF = __instance.GetType().GetField("levelName",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
			// A missing or non-string name becomes empty, which IsFatalLevel treats as not fatal.
			string levelName = levelNameF == null ? string.Empty : (levelNameF.GetValue(__instance) as string ?? string.Empty);
			if (IsFatalLevel(levelName))
			{
				WKLog.Info("Fragile: fatal level detected: " + levelName + ".");
				FragileHotZoneScheduler.Schedule();
			}
		}
		catch {}
	}
	}
}
