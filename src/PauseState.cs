/*
 * Gives the mod one way to pause and resume. SetPaused calls Pause or UnPause on CL_GameManager's
 * static gMan instance by reflection, then hides the pause menu after pausing. If that chain can't
 * be resolved or throws, it sets Time.timeScale to 0 or 1 instead. Apply searches all loaded
 * assemblies for a SetPause(bool) method and installs a prefix that copies its argument into
 * Paused. That way IsPaused also reflects the game's own pause calls, and it falls back to
 * timeScale when no hook exists.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    /// <summary>
    /// Pauses/resumes the game through the real CL_GameManager pause (the native pause menu), tracking state
    /// through a patch on a SetPause(bool). Time.timeScale is the fallback if that can't be resolved.
    /// </summary>
    internal static class PauseState
    {
        /// <summary>
        /// Becomes true only after the prefix is installed, and it decides which source IsPaused
        /// trusts.
        /// </summary>
        internal static bool Hooked;
        internal static bool Paused;
        private static MethodInfo _setPause;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo target = FindSetPause();
                if (target == null)
                {
                    WKLog.Warn("PauseState: SetPause(bool) not found, falling back to Time.timeScale.");
                    return;
                }
                MethodInfo prefix = typeof(PauseState).GetMethod("Prefix",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                Hooked = true;
                WKLog.Info("PauseState: hooked " + target.DeclaringType.FullName + ".SetPause");
            }
            catch (Exception e)
            {
                WKLog.Warn("PauseState hook failed: " + e.Message);
            }
        }

        internal static bool IsPaused
        {
            get
            {
                if (Hooked)
                {
                    return Paused;
                }
                // With the 0.01 threshold, a timeScale of 0 counts as paused and 0.5 does not.
                return Time.timeScale <= 0.01f;
            }
        }

        /// <summary>
        /// Members are looked up on every call, so it keeps working when the manager appears after
        /// Apply has run.
        /// </summary>
        internal static void SetPaused(bool paused)
        {
            try
            {
                Type gmType = AccessTools.TypeByName("CL_GameManager");
                if (gmType != null)
                {
                    FieldInfo gmField = gmType.GetField("gMan",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    object gm = gmField == null ? null : gmField.GetValue(null);
                    if (gm != null)
                    {
                        MethodInfo method = gmType.GetMethod(paused ? "Pause" : "UnPause",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (method != null)
                        {
                            method.Invoke(gm, null);
                            if (paused)
                            {
                                // We paused during a custom choice, not during real game input, so close the
                                // pause menu the vanilla toggle opened.
                                FieldInfo pmf = gmType.GetField("pauseMenu", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                GameObject pm = pmf == null ? null : pmf.GetValue(gm) as GameObject;
                                if (pm != null)
                                {
                                    pm.SetActive(false);
                                }
                            }
                            // Paused is set here directly as well as by the prefix.
                            Paused = paused;
                            WKLog.Info("PauseState: CL_GameManager." + (paused ? "Pause" : "UnPause") + "().");
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WKLog.Warn("PauseState: SetPaused failed: " + e.Message);
            }
            // Reached after any failure: a missing type, a null gMan, a missing method or an
            // exception.
            Time.timeScale = paused ? 0f : 1f;
            WKLog.Warn("PauseState: fell back to Time.timeScale=" + Time.timeScale + ".");
        }

        /// <summary>
        /// __0 binds the first argument by position, so SetPause's parameter name does not matter.
        /// </summary>
        private static void Prefix(bool __0)
        {
            Paused = __0;
        }

        /// <summary>
        /// Returns the first match in assembly and type order, so only one SetPause(bool) is hooked
        /// even if several types declare one. Dynamic assemblies and types or methods that fail to
        /// load are skipped.
        /// </summary>
        private static MethodInfo FindSetPause()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < assemblies.Length; a++)
            {
                if (assemblies[a].IsDynamic)
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assemblies[a].GetTypes();
                }
                catch
                {
                    continue;
                }
                for (int i = 0; i < types.Length; i++)
                {
                    MethodInfo[] methods;
                    try
                    {
                        methods = types[i].GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    }
                    catch
                    {
                        continue;
                    }
                    for (int m = 0; m < methods.Length; m++)
                    {
                        MethodInfo method = methods[m];
                        if (method.Name != "SetPause")
                        {
                            continue;
                        }
                        ParameterInfo[] parms = method.GetParameters();
                        if (parms.Length == 1 && parms[0].ParameterType == typeof(bool))
                        {
                            return method;
                        }
                    }
                }
            }
            return null;
        }
    }
}
