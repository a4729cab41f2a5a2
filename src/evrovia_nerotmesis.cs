/*
 * Runs the Nerotmesis binding in two parts. NerotmesisEffect, started by Begin, rolls for a slip
 * every three unscaled seconds while the player is off the ground and moving. On a slip it calls
 * DropHang through reflection and blinks the renderer of the nearest scene handhold until the
 * flash expires, and End restores any renderer still blinking. NerotmesisPatch adds a Harmony
 * postfix to CL_Handhold.Initialize that, while the binding is active, attaches a CL_Handhold_Icy
 * component with set timings and tints the handhold blue. Both parts read the same binding flag
 * through BindingState.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Binding: Nerotmesis. Every few seconds, while airborne and moving, there's a chance
    // the fingers can't bear the weight and you drop off the handhold. The nearest
    // handhold within reach then blinks (mesh on/off every 0.25s) for a few seconds.
    // Handholds are also turned into the icy (blue, slippery) variant.
    internal class NerotmesisEffect : MonoBehaviour
    {
        /// <summary>
        /// The next check is scheduled before the grounded, speed and chance tests, so there is at
        /// most one roll per three seconds even when a test fails.
        /// </summary>
        const float CheckInterval = 3f;
        /// <summary>
        /// Random.value lies in [0,1] and values above 0.35 skip, so about 35% of rolls slip.
        /// </summary>
        const float SlipChance = 0.35f;
        const float FlashTime = 3f;

        internal static NerotmesisEffect Instance;
        ENT_Player _player;
        MethodInfo _dropHang, _isGrounded, _getVelocity;
        Type _handholdType;
        float _nextCheck;
        bool _active;
        /// <summary>
        /// Several blinks can run at once if slips repeat before earlier ones end.
        /// </summary>
        readonly List<FlashState> _flashes = new List<FlashState>();

        void Awake()
        {
            Instance = this;
        }

        internal void Begin(ENT_Player player)
        {
            _player = player;
            _active = BindingState.IsActive("evrovia_nerotmesis");
            // A value of 0 makes the first roll happen on the first active frame.
            _nextCheck = 0f;
            _flashes.Clear();
            if (!_active) return;
            ResolveApi();
            WKLog.Info("Nerotmesis: slip chance " + SlipChance + " every " + CheckInterval + "s while hanging.");
        }

        /// <summary>
        /// Re-enables renderers so a handhold is not left hidden mid-blink.
        /// </summary>
        internal void End()
        {
            _player = null;
            _active = false;
            RestoreFlashes();
        }

        void ResolveApi()
        {
            foreach (var m in typeof(ENT_Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // DropHang is matched by its five parameters to fit the argument array in Slip.
                // GetVelocity must return Vector3 so the cast in GetVelocity holds.
                if (m.Name == "DropHang" && m.GetParameters().Length == 5) _dropHang = m;
                else if (m.Name == "IsGrounded" && m.GetParameters().Length == 0) _isGrounded = m;
                else if (m.Name == "GetVelocity" && m.GetParameters().Length == 0 && m.ReturnType == typeof(Vector3)) _getVelocity = m;
            }
            _handholdType = AccessTools.TypeByName("CL_Handhold");
            WKLog.Info("Nerotmesis: dropHang=" + (_dropHang != null)
                + " grounded=" + (_isGrounded != null) + " handhold=" + (_handholdType != null));
        }

        void Update()
        {
            if (!_active || _player == null) return;
            try
            {
                // Flashes advance before the interval gate, so blinking updates every frame.
                UpdateFlashes();
                if (Time.unscaledTime < _nextCheck) return;
                _nextCheck = Time.unscaledTime + CheckInterval;
                // When IsGrounded was not found, the player counts as grounded, so no roll
                // happens.
                if (IsGrounded()) return;
                // When GetVelocity was not found, the speed is zero, which is below 0.2 and also
                // stops the roll.
                if (GetVelocity().magnitude < 0.2f) return;
                if (UnityEngine.Random.value > SlipChance) return;
                Slip();
            }
            catch (Exception ex) { WKLog.Warn("Nerotmesis failed: " + ex.Message); _active = false; }
        }

        void Slip()
        {
            if (_dropHang == null) return;
            _dropHang.Invoke(_player, new object[] { 0.5f, 0.2f, false, "nerotmesis", false });
            WKLog.Info("Nerotmesis: slipped off a handhold.");

            // Searched after the drop, around the player's current position.
            var handhold = NearestHandhold(3f);
            if (handhold != null) StartFlash(handhold);
        }

        /// <summary>
        /// Scans every loaded handhold. bestDist starts at the radius, so only handholds strictly
        /// closer than 3 units qualify, and null comes back when none do.
        /// </summary>
        Component NearestHandhold(float radius)
        {
            if (_handholdType == null) return null;
            UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(_handholdType);
            Component best = null;
            float bestDist = radius;
            for (int i = 0; i < all.Length; i++)
            {
                Component comp = all[i] as Component;
                if (comp == null) continue;
                if (!comp.gameObject.scene.IsValid()) continue; // skip prefab/resource clones
                float dist = Vector3.Distance(comp.transform.position, _player.transform.position);
                if (dist < bestDist) { best = comp; bestDist = dist; }
            }
            return best;
        }

        /// <summary>
        /// Only the first child renderer blinks, and handholds without a renderer get no flash. The
        /// renderer starts visible and first toggles off 0.25 seconds later.
        /// </summary>
        void StartFlash(Component handhold)
        {
            Renderer rend = handhold.GetComponentInChildren<Renderer>();
            if (rend == null) return;
            FlashState fs = new FlashState();
            fs.Renderer = rend;
            fs.EndTime = Time.unscaledTime + FlashTime;
            fs.NextToggle = Time.unscaledTime + 0.25f;
            fs.On = true;
            _flashes.Add(fs);
            WKLog.Info("Nerotmesis: " + handhold.name + " blinking for " + FlashTime + "s.");
        }

        void UpdateFlashes()
        {
            // Iterates backwards so RemoveAt does not skip entries. Expired or destroyed entries
            // are dropped, and a surviving renderer is left enabled.
            for (int i = _flashes.Count - 1; i >= 0; i--)
            {
                FlashState fs = _flashes[i];
                if (fs.Renderer == null || Time.unscaledTime >= fs.EndTime)
                {
                    if (fs.Renderer != null) fs.Renderer.enabled = true;
                    _flashes.RemoveAt(i);
                    continue;
                }
                if (Time.unscaledTime >= fs.NextToggle)
                {
                    fs.NextToggle = Time.unscaledTime + 0.25f;
                    fs.On = !fs.On;
                    fs.Renderer.enabled = fs.On;
                }
            }
        }

        void RestoreFlashes()
        {
            for (int i = 0; i < _flashes.Count; i++)
                if (_flashes[i].Renderer != null) _flashes[i].Renderer.enabled = true;
            _flashes.Clear();
        }

        bool IsGrounded()
        {
            return _isGrounded == null || (bool)_isGrounded.Invoke(_player, null);
        }

        Vector3 GetVelocity()
        {
            if (_getVelocity != null) return (Vector3)_getVelocity.Invoke(_player, null);
            return Vector3.zero;
        }

        /// <summary>
        /// A class rather than a struct, so changes made inside UpdateFlashes reach the stored list
        /// entry.
        /// </summary>
        class FlashState
        {
            internal Renderer Renderer;
            internal float EndTime, NextToggle;
            internal bool On;
        }
    }

    // Turns every initialized handhold into the icy variant while Nerotmesis is active.
    internal static class NerotmesisPatch
    {
        /// <summary>
        /// Keeps the conversion message to one per static lifetime.
        /// </summary>
        static bool _logged;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // A missing method only logs a warning and leaves Initialize unpatched.
                MethodInfo initialize = AccessTools.Method("CL_Handhold:Initialize");
                if (initialize == null)
                {
                    WKLog.Warn("Nerotmesis: CL_Handhold.Initialize not found.");
                    return;
                }
                MethodInfo postfix = typeof(NerotmesisPatch).GetMethod("AfterInitialize", BindingFlags.Static | BindingFlags.NonPublic);
                // Registered as a postfix, so it runs after the original Initialize.
                harmony.Patch(initialize, null, new HarmonyMethod(postfix));
                WKLog.Info("Nerotmesis: patched CL_Handhold.Initialize (icy handholds).");
            }
            catch (Exception ex) { WKLog.Warn("Nerotmesis patch failed: " + ex.Message); }
        }

        /// <summary>
        /// Harmony fills __instance by its parameter name. The binding is checked on each call, so
        /// handholds initialized while it is off stay normal.
        /// </summary>
        static void AfterInitialize(object __instance)
        {
            try
            {
                if (!BindingState.IsActive("evrovia_nerotmesis") || __instance == null) return;
                Component handhold = __instance as Component;
                if (handhold == null) return;
                Type icyType = AccessTools.TypeByName("CL_Handhold_Icy");
                if (icyType == null)
                {
                    WKLog.Warn("Nerotmesis: CL_Handhold_Icy not found.");
                    return;
                }
                // Skips handholds that already carry the icy component, so repeated Initialize
                // calls do not stack it.
                if (handhold.GetComponent(icyType) != null) return;
                Component icy = handhold.gameObject.AddComponent(icyType);
                if (icy == null) return;
                // SetFloat skips any of these fields that are missing or not float.
                SetFloat(icy, icyType, "maxHoldTime", 3.5f);
                SetFloat(icy, icyType, "slipSpeed", 1.2f);
                SetFloat(icy, icyType, "handShakeHoldTime", 1.5f);
                SetFloat(icy, icyType, "handShakeAmount", 0.06f);
                TintBlue(handhold);
                if (!_logged)
                {
                    _logged = true;
                    WKLog.Info("Nerotmesis: handholds converted to the icy (blue, slippery) variant.");
                }
            }
            catch (Exception ex) { WKLog.Warn("Nerotmesis apply failed: " + ex.Message); }
        }

        static void TintBlue(Component handhold)
        {
            try
            {
                Renderer rend = handhold.GetComponentInChildren<Renderer>();
                if (rend == null) return;
                // Renderer.material gives this renderer its own material instance, so the tint
                // does not reach other objects sharing the material.
                Material mat = rend.material;
                if (mat == null) return;
                Color blue = new Color(0.45f, 0.75f, 1f);
                // Tries _Color first, then _BaseColor, and a shader with neither keeps its colour.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", blue);
                else if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", blue);
            }
            catch { }
        }

        /// <summary>
        /// Writes only when the field's type is exactly float.
        /// </summary>
        static void SetFloat(object target, Type type, string name, float value)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(float)) field.SetValue(target, value);
        }
    }
}
