using System.Reflection;
using UnityEngine;

namespace BrisaVio
{
	/// <summary>
	/// Hostility from Periphery: the denizen LAMBDA detection gate.
	/// After Denizen.CanSeeTarget runs, if the denizen or the current level is in a
	/// LAMBDA, hot-zone or trough area and the binding is on, force the result true
	/// so those denizens see the player from anywhere.
	/// </summary>
	internal static class HostilityPatch
	{
		private static bool _inLambda;
		private static float _nextCheck;
		private static bool _loggedArea;
		private static bool _loggedEngage;

		internal static void Apply(HarmonyLib.Harmony harmony)
		{
			try
			{
				MethodInfo see = HarmonyLib.AccessTools.Method("Denizen:CanSeeTarget");
				if (see == null) { WKLog.Warn("Hostility: Denizen.CanSeeTarget not found."); return; }
				MethodInfo post = typeof(HostilityPatch).GetMethod("AfterSeeTarget",
					BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				harmony.Patch(see, postfix: new HarmonyLib.HarmonyMethod(post));
				WKLog.Info("Hostility: patched Denizen.CanSeeTarget (LAMBDA gate).");
			}
			catch (System.Exception e) { WKLog.Warn("Hostility patch failed: " + e.Message); }
		}

		/// <summary>
		/// This postfix only ever raises the result to true; outside the matched areas the original
		/// result stands.
		/// </summary>
		private static void AfterSeeTarget(object __instance, ref bool __result)
		{
			if (!BindingState.IsActive("evrovia_hostility_from_periphery")) return;
			Component den = __instance as Component;
			// The denizen's own name is tested first; a non-Component instance gives an empty name
			// and falls through to the level name.
			string name = den == null ? string.Empty : den.gameObject.name.ToLowerInvariant();
			bool lambda = name.Contains("lambda") || name.Contains("hotzone") || name.Contains("trough");
			if (!lambda)
			{
				string level = MassForms.CurrentLevelName();
				if (!string.IsNullOrEmpty(level))
				{
					string low = level.ToLowerInvariant();
					lambda = low.Contains("lambda") || low.Contains("hotzone") || low.Contains("trough");
				}
			}
			if (!lambda) return;
			// Overrides whatever distance or sight test CanSeeTarget computed.
			__result = true;
			// The flag is static and only ever set, so this logs once per process.
			if (!_loggedEngage) { _loggedEngage = true; WKLog.Info("Hostility: LAMBDA denizens now see the player from anywhere."); }
		}

		private static bool InLambdaArea()
		{
			try
			{
				string level = MassForms.CurrentLevelName();
				if (!string.IsNullOrEmpty(level) && level.ToLowerInvariant().Contains("lambda")) return true;
				// Also treat any scene object named lambda as a Lambda area.
				UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(GameObject));
				for (int i = 0; i < all.Length; i++)
				{
					GameObject go = all[i] as GameObject;
					// FindObjectsOfTypeAll also returns assets and prefabs; scene.IsValid keeps
					// only objects in a loaded scene.
					if (go == null || !go.scene.IsValid()) continue;
					if (go.name.ToLowerInvariant().Contains("lambda")) return true;
				}
			}
			catch {}
			return false;
		}
	}
}
