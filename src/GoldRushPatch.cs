/*
 * Removes premium roaches under the Gold Rush binding. It postfixes whichever roach and denizen
 * enable or start methods exist, then destroys any object whose lowercased name contains a listed
 * fragment.
 */
using System.Reflection;
using UnityEngine;

namespace BrisaVio
{
	/// <summary>Gold Rush: removes premium roaches when they spawn.</summary>
	internal static class GoldRushPatch
	{
		private static readonly string[] Precious = new string[] {
			"denizen_roach_gold", "denizen_roach_platinum", "denizen_roach_flying_ruby",
			"roach_gold", "roach_platinum", "roach_ruby"
		};

		internal static void Apply(HarmonyLib.Harmony harmony)
		{
			int n = 0;
			// Runtime builds differ; patch whichever spawn enable hook exists.
			n += PatchTarget(harmony, "DEN_Roach:OnEnable");
			n += PatchTarget(harmony, "DEN_Roach:Start");
			n += PatchTarget(harmony, "Denizen:OnEnable");
			// Counts the hooks that were patched; zero means none of the three targets was found
			// or could be patched.
			if (n == 0)
				WKLog.Warn("GoldRush: no denizen spawn method found.");
			else
				WKLog.Info("GoldRush: patched " + n + " denizen hook(s).");
		}

		private static int PatchTarget(HarmonyLib.Harmony harmony, string name)
		{
			try
			{
				MethodInfo m = HarmonyLib.AccessTools.Method(name);
				if (m == null) return 0;
				MethodInfo post = typeof(GoldRushPatch).GetMethod("AfterEnable",
					BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				harmony.Patch(m, postfix: new HarmonyLib.HarmonyMethod(post));
				return 1;
			}
			catch (System.Exception e)
			{
				WKLog.Warn("GoldRush: " + name + " patch failed: " + e.Message);
				return 0;
			}
		}

		private static void AfterEnable(object __instance)
		{
			try
			{
				if (!BindingState.IsActive("evrovia_gold_rush")) return;
				Component c = __instance as Component;
				if (c == null) return;
				GameObject go = c.gameObject;
				if (go == null) return;
				// This is a substring match, so a clone name such as denizen_roach_gold(Clone)
				// still matches, and the shorter roach_gold entries catch names without the
				// denizen_ prefix.
				string n = go.name.ToLowerInvariant();
				for (int i = 0; i < Precious.Length; i++)
				{
					if (n.Contains(Precious[i]))
					{
						WKLog.Info("Gold Rush: removed " + go.name);
						// The object is deactivated first so it stops acting this frame, since
						// Destroy takes effect only at the end of the frame.
						go.SetActive(false);
						Object.Destroy(go);
						return;
					}
				}
			}
			catch (System.Exception e)
			{
				WKLog.Warn("GoldRush remove failed: " + e.Message);
			}
		}
	}
}
