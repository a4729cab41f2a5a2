/*
 * Hides denizens and makes sounds louder while a binding is active. EchoInvisibilityEffect
 * registers itself as Instance on Awake and does nothing until Begin arms it. Once armed, Update
 * runs once per unscaled second for up to 600 seconds, disables every renderer under each denizen
 * found in a loaded scene, and remembers each host so it is handled once. EchoPatch.Apply installs
 * a Harmony prefix on matching PlaySound overloads of two types. That prefix multiplies the volume
 * argument whenever the binding is active at call time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    /// <summary>While the Echo binding is carried, denizens in the scene are made
    /// invisible by disabling their renderers.</summary>
    internal class EchoInvisibilityEffect : MonoBehaviour
    {
        internal static EchoInvisibilityEffect Instance;

        /// <summary>
        /// Static, so it is shared by every instance. It holds the GameObject instance ids already
        /// hidden and is cleared by each Begin.
        /// </summary>
        private static readonly HashSet<int> Hidden = new HashSet<int>();
        private bool _active;
        private Type _denizenType;
        private float _next;
        private float _stopAt;
        private int _hiddenCount;
        private bool _logged;

        private void Awake() { Instance = this; }

        internal void Begin(ENT_Player player)
        {
            // The binding is checked only here. If it becomes active later, nothing is scanned
            // until Begin runs again.
            _active = BindingState.IsActive("evrovia_echo");
            Hidden.Clear();
            _hiddenCount = 0;
            _logged = false;
            // Zero makes the first Update after Begin scan at once.
            _next = 0f;
            // Example: Begin at unscaled time 100 lets scans run until 700, after which Update
            // returns early.
            _stopAt = Time.unscaledTime + 600f;

            if (!_active) return;

            _denizenType = AccessTools.TypeByName("Denizen");
            if (_denizenType == null)
            {
                WKLog.Warn("Echo: Denizen type not found.");
                _active = false;
            }
        }

        /// <summary>
        /// Stops further scans only; nothing in this class re-enables renderers it has turned off.
        /// </summary>
        internal void End() { _active = false; }

        private void Update()
        {
            // Unscaled time keeps the throttle and the window running while the time scale is
            // zero.
            if (!_active || Time.unscaledTime < _next || Time.unscaledTime > _stopAt) return;
            _next = Time.unscaledTime + 1f;

            try
            {
                foreach (var obj in Resources.FindObjectsOfTypeAll(_denizenType))
                {
                    var comp = obj as Component;
                    // Skips prefabs and other assets, so only denizens placed in a loaded scene
                    // are hidden.
                    if (comp == null || !comp.gameObject.scene.IsValid()) continue;

                    int id = comp.gameObject.GetInstanceID();
                    if (Hidden.Contains(id)) continue;

                    // Disable rendering on the host and everything under it; the
                    // object itself is left intact.
                    Hidden.Add(id);
                    // includeInactive true also disables renderers on children that are inactive
                    // now, so they stay hidden when activated.
                    foreach (var r in comp.GetComponentsInChildren<Renderer>(true))
                        if (r != null) r.enabled = false;
                    _hiddenCount++;
                }

                // The count accumulates across scans, and the message is logged once, the first
                // time it is nonzero.
                if (_hiddenCount > 0 && !_logged)
                {
                    _logged = true;
                    WKLog.Info("Echo: " + _hiddenCount + " denizen(s) made invisible.");
                }
            }
            catch (Exception e)
            {
                WKLog.Warn("Echo invisibility failed: " + e.Message);
                // Any failure switches the effect off until the next Begin.
                _active = false;
            }
        }
    }

    /// <summary>While the Echo binding is carried, PlaySound calls are made louder
    /// by scaling their volume argument.</summary>
    internal static class EchoPatch
    {
        /// <summary>
        /// Example: a volume of 0.5 becomes 0.8. Nothing here clamps the result.
        /// </summary>
        private const float Loudness = 1.6f;

        internal static void Apply(Harmony harmony)
        {
            int count = 0;
            // Only overloads with exactly this many parameters are considered: nine on
            // AudioManager and two on UT_AudioClipHandler.
            count += PatchType(harmony, "AudioManager", 9);
            count += PatchType(harmony, "UT_AudioClipHandler", 2);
            WKLog.Info("Echo: patched " + count + " sound method(s) for loudness.");
        }

        /// <summary>Patch the PlaySound overloads with the given parameter count that
        /// carry a float named volume, by enumerating what actually exists.</summary>
        private static int PatchType(Harmony harmony, string typeName, int parameterCount)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                if (type == null) { WKLog.Warn("Echo: type " + typeName + " not found."); return 0; }

                var prefix = typeof(EchoPatch).GetMethod("BeforePlaySound",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

                int patched = 0;
                foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public
                                                 | System.Reflection.BindingFlags.Instance
                                                 | System.Reflection.BindingFlags.Static
                                                 | System.Reflection.BindingFlags.NonPublic))
                {
                    if (m.Name != "PlaySound") continue;
                    var p = m.GetParameters();
                    if (p.Length != parameterCount) continue;
                    // Harmony binds the prefix's ref float volume argument by parameter name, so
                    // this check requires a float parameter with that exact name.
                    if (Array.Find(p, x => x.Name == "volume" && x.ParameterType == typeof(float)) == null) continue;

                    try
                    {
                        // Each matching overload gets the same prefix. A failure on one is logged
                        // and the loop moves on to the rest.
                        harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                        patched++;
                    }
                    catch (Exception e)
                    {
                        WKLog.Warn("Echo: cannot patch " + typeName + ".PlaySound("
                            + p.Length + " params): " + e.Message);
                    }
                }
                return patched;
            }
            catch (Exception e)
            {
                WKLog.Warn("Echo: scanning " + typeName + " failed: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// The ref parameter passes the scaled value to the original method. Checking the binding
        /// on every call lets the patch stay installed while the binding toggles.
        /// </summary>
        private static void BeforePlaySound(ref float volume)
        {
            if (!BindingState.IsActive("evrovia_echo")) return;
            volume *= Loudness;
        }
    }
}
