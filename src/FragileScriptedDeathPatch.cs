/*
 * Hooks native game methods with Harmony. While Fragile is on, heater contact, named failure,
 * ascend or hot-zone trigger zones and the mother's kill each call Kill, and hot-zone level spawns
 * schedule a delayed kill. Kill finds a Kill method on the player by reflection, prefers the
 * string overload, and runs at most once a frame. Each hook is patched on its own, so a missing
 * target skips only that hook.
 */
using System.Reflection;
using UnityEngine;

namespace BrisaVio
{
	/// <summary>
	/// Fragile kills the player on known scripted death paths (heater, hot zone,
	/// failure/ascend zones, mother). Patch a small set of native triggers.
	/// </summary>
	internal static class FragileScriptedDeathPatch
	{
		/// <summary>
		/// Checked and set before any other work in Kill: at most one kill a frame.
		/// </summary>
		private static int _killedFrame = -1;

		internal static void Apply(HarmonyLib.Harmony harmony)
		{
			TryPatch(harmony, "UT_Heater:FixedUpdate", "AfterHeater");
			TryPatch(harmony, "UT_EventZone:OnTriggerEnter", "BeforeZoneEnter");
			TryPatch(harmony, "DEN_Mother:KillPlayer", "BeforeMotherKill");
			try
			{
				MethodInfo spawn = HarmonyLib.AccessTools.Method("M_Level:OnSpawn");
				if (spawn != null)
				{
					MethodInfo post = typeof(FragileScriptedDeathPatch).GetMethod("AfterLevelSpawn",
						BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
					harmony.Patch(spawn, postfix: new HarmonyLib.HarmonyMethod(post));
					WKLog.Info("Fragile: patched M_Level.OnSpawn (hot zone / shortcut death).");
				}
			}
			catch (System.Exception e)
			{
				WKLog.Warn("Fragile: M_Level.OnSpawn patch failed: " + e.Message);
			}
		}

		private static void AfterLevelSpawn(object __instance)
		{
			if (!Active() || __instance == null) return;
			try
			{
				System.Reflection.FieldInfo f = __instance.GetType().GetField("levelName",
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				// Without a levelName field, the object's string form is matched instead.
				string level = f == null ? __instance.ToString().ToLowerInvariant() : (f.GetValue(__instance) as string ?? string.Empty).ToLowerInvariant();
				bool fatal = level.Contains("hotzone") || level.Contains("hot zone");
				if (fatal)
					FragileDeathScheduler.Schedule(0.75f); // hot zone arrival only
			}
			catch {}
		}

		private static void TryPatch(HarmonyLib.Harmony harmony, string target, string patchName)
		{
			try
			{
				MethodInfo method = HarmonyLib.AccessTools.Method(target);
				if (method == null)
				{
					WKLog.Warn("Fragile: " + target + " not found.");
					return;
				}
				var patch = new HarmonyLib.HarmonyMethod(typeof(FragileScriptedDeathPatch).GetMethod(patchName,
					BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
				// The zone and mother hooks run as prefixes, before the native method acts; the
				// heater hook is a postfix that runs after each FixedUpdate.
				if (patchName == "BeforeZoneEnter" || patchName == "BeforeMotherKill")
					harmony.Patch(method, prefix: patch);
				else
					harmony.Patch(method, postfix: patch);
				WKLog.Info("Fragile: patched " + target + ".");
			}
			catch (System.Exception e)
			{
				WKLog.Warn("Fragile patch " + target + " failed: " + e.Message);
			}
		}

		private static bool Active()
		{
			return BindingState.IsActive("evrovia_fragile");
		}

		internal static void Kill(string source)
		{
			if (_killedFrame == Time.frameCount) return;
			// Set before the lookup, so a second source in the same frame, such as a zone and the
			// heater together, returns at once even if this call fails.
			_killedFrame = Time.frameCount;
			try
			{
				ENT_Player player = ENT_Player.GetPlayer();
				if (player == null) return;
				MethodInfo killStr = typeof(GameEntity).GetMethod("Kill",
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
					null, new System.Type[] { typeof(string) }, null);
				// The string overload receives fragile as the cause; otherwise a Kill found by
				// name alone is invoked with no arguments.
				if (killStr != null)
					killStr.Invoke(player, new object[] { "fragile" });
				else
				{
					MethodInfo kill = typeof(GameEntity).GetMethod("Kill",
						BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (kill != null) kill.Invoke(player, null);
				}
				WKLog.Info("Fragile: scripted death triggered (" + source + ").");
			}
			catch (System.Exception e)
			{
				WKLog.Warn("Fragile kill failed: " + e.Message);
			}
		}

		private static void AfterHeater(object __instance)
		{
			if (!Active() || __instance == null) return;
			try
			{
				var f = __instance.GetType().GetField("player",
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				// The heater kills only when its player field is non-null, and that field is read
				// after every physics step.
				if (f != null && f.GetValue(__instance) != null)
					Kill("hot zone");
			}
			catch {}
		}

		private static void BeforeZoneEnter(object __instance)
		{
			if (!Active() || __instance == null) return;
			try
			{
				Component zone = __instance as Component;
				if (zone == null) return;
				// Names are lowercased first, so Failure_Zone and failure_zone both match.
				string n = zone.gameObject.name.ToLowerInvariant();
				// Failure, ascend and hot-zone trigger zones kill under Fragile.
				if (n.Contains("failure") || n.Contains("ascend") || n.Contains("hotzone") || n.Contains("hot zone"))
					Kill("zone " + zone.gameObject.name);
			}
			catch {}
		}

		private static void BeforeMotherKill()
		{
			// As a void prefix, it still lets the native KillPlayer run afterwards.
			if (Active())
				Kill("mother");
		}
	}
}
