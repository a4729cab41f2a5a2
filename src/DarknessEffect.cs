/*
 * While a run lasts and the Darkness binding is active, Update finds every M_Level object once a
 * second by type name and passes it to DarknessPatches.Dim, which dims again only the lights the
 * game has raised since. The record of original intensities belongs to DarknessPatches, and End
 * empties it through Forget.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Darkness: keeps the levels' lights dimmed while the run lasts.
    internal class DarknessEffect : MonoBehaviour
    {
        internal static DarknessEffect Instance;
        private float _next;

        private void Awake()
        {
            Instance = this;
        }

        internal void End()
        {
            DarknessPatches.Forget();
        }

        private void Update()
        {
            // The throttle runs on unscaled time, so it keeps a one-second pace whatever the time
            // scale is.
            if (!RunContext.InRun || !BindingState.IsActive("evrovia_darkness") || Time.unscaledTime < _next) return;
            // Once a second: a light the game turned up again is dimmed again.
            _next = Time.unscaledTime + 1f;
            try
            {
                // The type is looked up by name on every pass, and if it is not found the pass
                // does nothing.
                Type levelType = AccessTools.TypeByName("M_Level");
                if (levelType == null) return;
                UnityEngine.Object[] levels = FindObjectsOfType(levelType);
                int dimmed = 0;
                for (int i = 0; i < levels.Length; i++)
                {
                    // A found object that is not a Component is skipped.
                    Component level = levels[i] as Component;
                    if (level != null) dimmed += DarknessPatches.Dim(level.gameObject);
                }
                if (dimmed > 0) WKLog.Info("Darkness: dimmed " + dimmed + " light(s) again.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Darkness effect failed: " + ex.Message);
            }
        }
    }
}
