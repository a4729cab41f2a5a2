/*
 * Runs the timed binding effects for one player each frame. Begin supplies the player and resets
 * timers, End clears the player, and Update returns early until a player is set and
 * RunContext.InRun is true. Each frame it may run a one-off buff audit, the have-rest grip drain,
 * the infected injector tick, a five-second mass-form and breakroom tick, NewBindingEffects.Tick,
 * and up to four item-grant audits. Player methods are resolved by reflection once in Awake. All
 * timers use unscaled time, so changes to the time scale do not affect them.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BrisaVio
{
    // Runtime gameplay effects for the bindings.
    internal class RuntimeEffects : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recent Awake.
        /// </summary>
        internal static RuntimeEffects Instance;

        private ENT_Player _player;
        private float _nextHaveRest;
        /// <summary>
        /// Not reset by Begin; it starts at zero, so the first mass tick fires on the first
        /// eligible frame.
        /// </summary>
        private float _nextMassClamp;
        private float _nextAudit;
        private int _audits;

        private MethodInfo _getVelocity;
        private MethodInfo _isGrounded;
        private MethodInfo _damageGrip;
        private float _nextBuffAudit;
        private bool _buffAuditDone;
        private bool _spawnAuditDone;

        private void Awake()
        {
            Instance = this;
            ResolvePlayerApi();
        }

        /// <summary>
        /// Called with the player whose effects should run. It schedules the first item audit 5
        /// seconds out and the buff audit 3 seconds out.
        /// </summary>
        internal void Begin(ENT_Player player)
        {
            _player = player;
            _nextHaveRest = 0f;
            _nextAudit = UnityEngine.Time.unscaledTime + 5f;
            _audits = 0;
            // Buff audit happens once, a few seconds after Start().
            _nextBuffAudit = UnityEngine.Time.unscaledTime + 3f;
            _buffAuditDone = false;
            _spawnAuditDone = false;
        }

        internal void End()
        {
            _player = null;
        }

        /// <summary>
        /// Scans ENT_Player's public instance methods by name, return type and parameter types. If
        /// several overloads fit, the last one scanned wins. IsGrounded may take no parameters or a
        /// single bool. Any method that is not found stays null and is handled by the callers.
        /// </summary>
        private void ResolvePlayerApi()
        {
            foreach (MethodInfo method in typeof(ENT_Player).GetMethods(
                BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.Name == "GetVelocity" && method.ReturnType == typeof(Vector3)
                    && method.GetParameters().Length == 0)
                {
                    _getVelocity = method;
                }
                else if (method.Name == "IsGrounded" && method.ReturnType == typeof(bool))
                {
                    ParameterInfo[] p = method.GetParameters();
                    if (p.Length == 0)
                    {
                        _isGrounded = method;
                    }
                    else if (p.Length == 1 && p[0].ParameterType == typeof(bool))
                    {
                        _isGrounded = method;
                    }
                }
                else if (method.Name == "DamageGripStrength" && method.GetParameters().Length == 2)
                {
                    ParameterInfo[] p = method.GetParameters();
                    if (p[0].ParameterType == typeof(float) && p[1].ParameterType == typeof(bool))
                    {
                        _damageGrip = method;
                    }
                }
            }
            WKLog.Info("RuntimeEffects: velocity=" + (_getVelocity != null)
                + " grounded=" + (_isGrounded != null)
                + " grip=" + (_damageGrip != null));
        }

        private void Update()
        {
            if (_player == null || !RunContext.InRun)
            {
                return;
            }
            try
            {
                if (!_buffAuditDone && UnityEngine.Time.unscaledTime >= _nextBuffAudit)
                {
                    _buffAuditDone = true;
                    BuffAudit.LogRunBuffs(_player);
                }

                if (BindingState.IsActive("evrovia_have_rest"))
                {
                    HaveRest();
                }

                if (BindingState.IsActive("evrovia_infected"))
                {
                    SpawnInjector.Tick();
                }

                // Runs every 5 real seconds whether or not a mass binding is active. The breakroom
                // tick always runs on this schedule.
                if (UnityEngine.Time.unscaledTime >= _nextMassClamp)
                {
                    _nextMassClamp = UnityEngine.Time.unscaledTime + 5f;
                    if (BindingState.IsActive("evrovia_face_to_face")
                        || BindingState.IsActive("evrovia_run_away")
                        || BindingState.IsActive("evrovia_trinity"))
                    {
                        MassForms.EnsureMass(_player);
                        if (BindingState.IsActive("evrovia_face_to_face")
                            || BindingState.IsActive("evrovia_trinity"))
                        {
                            MassForms.EnsureFace(_player);
                        }
                        if (BindingState.IsActive("evrovia_trinity"))
                        {
                            MassForms.EnsureHunter(_player);
                        }
                        // Clamps distance only after every required form has been ensured.
                        MassForms.ClampDistance(_player);
                    }
                    TakeASliceFoodPatch.TickBreakroom();
                }

                NewBindingEffects.Tick(_player);

                // Runs at most four audits. They fall 5, 10 and 15 seconds after Begin, then a
                // fourth 10 seconds later at 25 seconds, because the gap grows to 10 once _audits
                // reaches 3.
                if (_audits < 4 && UnityEngine.Time.unscaledTime >= _nextAudit)
                {
                    _audits++;
                    _nextAudit = UnityEngine.Time.unscaledTime + (_audits < 3 ? 5f : 10f);
                    VanillaItemGrant.AuditAndFix(_player);
                }
            }
            catch (Exception ex)
            {
                // One exception ends that frame's remaining steps and is logged. The next frame
                // starts again from the top.
                WKLog.Warn("RuntimeEffects failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks at most every 0.5 seconds, because the timer advances before the ground test. A
        /// grounded player moving at 1.5 units/s or more loses 0.35 grip strength per check. With
        /// no grip method found, this does nothing.
        /// </summary>
        private void HaveRest()
        {
            if (_damageGrip == null || UnityEngine.Time.unscaledTime < _nextHaveRest)
            {
                return;
            }
            _nextHaveRest = UnityEngine.Time.unscaledTime + 0.5f;
            if (!IsGrounded())
            {
                return;
            }
            Vector3 v = GetVelocity();
            if (v.magnitude < 1.5f)
            {
                return;
            }
            _damageGrip.Invoke(_player, new object[] { 0.35f, false });
        }

        private bool IsGrounded()
        {
            // With no IsGrounded method found, the player counts as grounded, so speed alone
            // decides.
            if (_isGrounded == null)
            {
                return true;
            }
            ParameterInfo[] p = _isGrounded.GetParameters();
            // For the one-bool overload it passes false.
            object[] args = p.Length == 0 ? null : new object[] { false };
            return (bool)_isGrounded.Invoke(_player, args);
        }

        private Vector3 GetVelocity()
        {
            if (_getVelocity == null)
            {
                // With no velocity method, speed reads as zero, so HaveRest never drains grip.
                return Vector3.zero;
            }
            return (Vector3)_getVelocity.Invoke(_player, null);
        }
    }
}
