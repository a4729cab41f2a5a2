/*
 * Holds two pieces tied to Mass objects. MassAuraPatch prefixes the damage method so that, while
 * evrovia_run_away is active, any Denizen within 5 m of a listed Mass skips the damage call. Begin
 * attaches MassEmergence to a placed Mass and freezes its physics. The component then waits until
 * MassForms reports the level is not the intro, moves the Mass up toward the player's height each
 * LateUpdate, and hands it to ActivateFace or ActivateHunter before removing itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // While RUN AWAY is active, a Denizen within 5 metres of a Mass takes no damage.
    internal static class MassAuraPatch
    {
        private static MethodInfo _massTarget;
        private static float _nextLog;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method("Denizen:Damage");
                // Falls back to the base entity method; the Denizen component check in
                // BeforeDamage still limits the effect to Denizens.
                if (target == null) target = AccessTools.Method("GameEntity:Damage");
                if (target == null)
                {
                    WKLog.Warn("Run Away: damage entry point not found.");
                    return;
                }
                MethodInfo before = typeof(MassAuraPatch).GetMethod("BeforeDamage",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, prefix: new HarmonyMethod(before));
                WKLog.Info("Run Away: patched " + target.DeclaringType.Name + ".Damage for the 5m aura.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Run Away patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original Damage call; every other path, including
        /// any exception, returns true and lets damage through.
        /// </summary>
        private static bool BeforeDamage(object __instance)
        {
            try
            {
                if (!BindingState.IsActive("evrovia_run_away")) return true;
                Component entity = __instance as Component;
                // Objects outside a valid scene, such as prefab assets, are left alone.
                if (entity == null || !entity.gameObject.scene.IsValid()) return true;
                Type denizen = AccessTools.TypeByName("Denizen");
                if (denizen == null || entity.GetComponent(denizen) == null) return true;

                List<Component> masses = MassForms.Instances();
                for (int i = 0; i < masses.Count; i++)
                {
                    if (Vector3.Distance(entity.transform.position, masses[i].transform.position) <= 5f)
                    {
                        // Unscaled time keeps the log throttle at one line per 5 s even when the
                        // game is paused or slowed.
                        if (UnityEngine.Time.unscaledTime > _nextLog)
                        {
                            _nextLog = UnityEngine.Time.unscaledTime + 5f;
                            WKLog.Info("Run Away: " + entity.name + " is invincible inside the Mass aura.");
                        }
                        return false;
                    }
                }
            }
            catch { }
            return true;
        }
    }

    internal class MassEmergence : MonoBehaviour
    {
        private const float RiseSpeed = 3.5f;
        private const float Timeout = 12f;

        private ENT_Player _player;
        private bool _face;
        private bool _activated;
        private bool _waiting;        // held until the level is confirmed non-intro
        private float _elapsed;
        private Rigidbody _rigid;

        // Holds it until the level is confirmed non-intro, then rises on LateUpdate so it owns the final pose.
        internal static void Begin(GameObject go, ENT_Player player, bool face)
        {
            if (go == null || player == null) return;
            // Reuses an existing component and resets its state, so a second Begin restarts the
            // hold instead of stacking movers.
            MassEmergence m = go.GetComponent<MassEmergence>();
            if (m == null) m = go.AddComponent<MassEmergence>();
            m._player = player;
            m._face = face;
            m._activated = false;
            m._waiting = true;
            m._elapsed = 0f;
            m._rigid = go.GetComponent<Rigidbody>();
            // Kinematic so physics does not pull the body around while LateUpdate moves it by
            // hand.
            if (m._rigid != null) m._rigid.isKinematic = true;
            WKLog.Info("MassForms: " + (face ? "Face" : "Hunter") + " holding 15m below until the level is confirmed non-intro.");
        }

        private void LateUpdate()
        {
            if (_activated) { Destroy(this); return; }
            if (_player == null) { Destroy(this); return; }

            if (_waiting)
            {
                if (MassForms.IsIntroLevel()) return;     // still loading/intro - wait it out
                _waiting = false;
                // The timeout counts from here, so time spent waiting out the intro does not count
                // toward it.
                _elapsed = 0f;
                WKLog.Info("MassForms: " + (_face ? "Face" : "Hunter") + " rising now (level=" + MassForms.CurrentLevelName() + ").");
            }

            _elapsed += Time.deltaTime;

            Vector3 target = _player.transform.position;
            // Only the height changes; x and z stay put while the goal follows the player's
            // current height plus 0.3.
            Vector3 goal = new Vector3(transform.position.x, target.y + 0.3f, transform.position.z);
            // At 3.5 m/s, a start 15 m below the player needs about 4.3 s, well inside the 12 s
            // timeout.
            transform.position = Vector3.MoveTowards(transform.position, goal, RiseSpeed * Time.deltaTime);

            // Surface once level with the player, or when the rise times out.
            if (transform.position.y >= target.y - 0.1f || _elapsed >= Timeout)
            {
                // The surface test fires 0.1 below the player, before the 0.3 goal is reached, and
                // the body is then snapped to 0.1 above the player's height.
                _activated = true;
                Vector3 p = new Vector3(transform.position.x, target.y + 0.1f, transform.position.z);
                transform.position = p;
                // Physics comes back only after the snap, so the final pose is set before the body
                // can fall or collide.
                if (_rigid != null) { _rigid.isKinematic = false; _rigid.WakeUp(); }
                if (_face)
                    MassForms.ActivateFace(gameObject, _player);
                else
                    MassForms.ActivateHunter(gameObject, _player);
                WKLog.Info("MassForms: " + (_face ? "Face" : "Hunter") + " surfaced at y=" + p.y.ToString("0.0") + ".");
                Destroy(this);
            }
        }
    }
}
