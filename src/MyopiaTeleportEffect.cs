/*
 * Runs the Myopia binding for one player session. Begin reads the binding flag, looks up player
 * members by reflection, resets the blur helpers and clones blink-eye target visuals, and End
 * tears them down again. Each frame, Update takes one of three paths: it clears state when
 * inactive or without a player, cancels focus while paused, or handles the F key. Holding F sets
 * focus, aims a sphere-cast target, drains health and counts unscaled time toward the ten-second
 * arm point, and releasing it teleports if armed with a charge left. UpdateBlur eases a blur level
 * toward 0 while focusing and 1 otherwise, and hands it to MyopiaPatch.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Binding: Myopia. The view stays blurred unless you hold F to focus; focusing drains
    // health at 0.5 a second (never below 1). Holding F for ten seconds arms a blink-eye
    // target at the crosshair; releasing F then teleports you there. Two charges.
    // Pausing (Esc menu) cancels the focus.
    internal class MyopiaTeleportEffect : MonoBehaviour
    {
        /// <summary>
        /// Each successful teleport spends one. At zero, a release still clears the hold state but
        /// DoTeleport is not called.
        /// </summary>
        const int MaxCharges = 2;
        /// <summary>
        /// Compared against _held, which adds unscaled delta time, so Time.timeScale does not
        /// stretch or shorten the hold.
        /// </summary>
        const float RequiredHold = 10f;
        const float HealthDrainPerSecond = 0.5f;
        const float MinHealth = 1f;
        /// <summary>
        /// Kept when the blink-eye item has no blinkDistance field or its value is 0.1 or less.
        /// </summary>
        const float DefaultDistance = 14f;

        /// <summary>
        /// Set to the last instance that ran Awake. Focusing and RemainingCharges read it and
        /// return false and 0 while it is null.
        /// </summary>
        internal static MyopiaTeleportEffect Instance;
        ENT_Player _player;
        Transform _cam;
        int _charges;
        /// <summary>
        /// _wasHeld records that F was down last frame, so the squish sound plays once per press.
        /// _hasTarget is set by UpdateBlinkTarget and gates both the teleport and indicator
        /// placement.
        /// </summary>
        bool _active, _focusing, _armed, _hasTarget, _wasHeld;
        /// <summary>
        /// _nextHpLog limits the health log line to one per unscaled second.
        /// </summary>
        float _held, _blurLevel, _nextHpLog, _blinkDistance = DefaultDistance;
        Vector3 _blinkTarget;
        /// <summary>
        /// -1 sets every bit, so the sphere cast tests all layers unless the blink-eye item
        /// supplies its own mask.
        /// </summary>
        int _blinkMask = -1;
        FieldInfo _healthField;
        /// <summary>
        /// Found by name and parameter count in ResolveApi, and any of them may stay null. A null
        /// _teleport makes DoTeleport return without spending a charge.
        /// </summary>
        MethodInfo _teleport, _setCrouched, _clearGrapple;

        // vanilla blink-eye target objects (resource clones at runtime)
        GameObject _indicatorRoot, _targetParticlesGo, _targetLampGo;
        Component _targetParticles;
        object _targetLamp;
        FieldInfo _lampActiveField;
        Light _fallbackLight;

        internal static bool Focusing => Instance != null && Instance._focusing;
        internal static int RemainingCharges => Instance == null ? 0 : Instance._charges;

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Charges and hold state reset on every call, even when the binding is off. The early
        /// return leaves _active false, so Update only takes its clearing path.
        /// </summary>
        internal void Begin(ENT_Player player)
        {
            _player = player;
            _charges = MaxCharges;
            _held = 0f;
            _armed = false;
            _focusing = false;
            _active = BindingState.IsActive("evrovia_myopia");
            if (!_active) return;
            ResolveApi();
            // If camTransform is missing, aiming uses the player transform instead. If health is
            // missing, DrainHealth does nothing.
            var camField = typeof(ENT_Player).GetField("camTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _cam = camField == null ? null : camField.GetValue(player) as Transform;
            _healthField = typeof(GameEntity).GetField("health", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MyopiaPatch.Reset();
            MyopiaPatch.Refresh();
            MyopiaBlurEffect.ResetStacks();
            // Without a camera transform, the blur is attached to Camera.main instead.
            MyopiaBlurEffect.Ensure(_cam == null ? Camera.main : _cam.GetComponent<Camera>());
            // fixed blink-eye indicator: vanilla HandItem_BlinkEye target visuals
            BuildBlinkEyeVisuals();
            WKLog.Info("Myopia: " + _charges + " charge(s); hold F 10s to arm blink, release to teleport; 0.5 HP/s (min 1).");
        }

        /// <summary>
        /// HideIndicator runs before DestroyIndicator so the particle and lamp clones are stopped
        /// while their references still exist. _charges is not touched here.
        /// </summary>
        internal void End()
        {
            HideIndicator();
            DestroyIndicator();
            MyopiaBlurEffect.Remove();
            MyopiaAudio.Shutdown();
            _player = null;
            _cam = null;
            _active = false;
            _focusing = false;
            _armed = false;
            _held = 0f;
        }

        /// <summary>
        /// If several overloads match the same name and count, the last one GetMethods returns is
        /// kept.
        /// </summary>
        void ResolveApi()
        {
            foreach (var m in typeof(ENT_Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name == "Teleport" && m.GetParameters().Length == 1) _teleport = m;
                else if (m.Name == "SetCrouched" && m.GetParameters().Length == 1) _setCrouched = m;
                else if (m.Name == "ClearGrapple" && m.GetParameters().Length == 0) _clearGrapple = m;
            }
        }

        /// <summary>
        /// Clones the target effect and lamp of the first HandItem_BlinkEye found under one root,
        /// and copies that item's blink distance and mask. Resources.FindObjectsOfTypeAll also
        /// returns loaded assets that are not in a scene. If neither visual is cloned, or anything
        /// throws, a fallback light is built instead.
        /// </summary>
        void BuildBlinkEyeVisuals()
        {
            try
            {
                _indicatorRoot = new GameObject("EvroviaMyopiaBlinkTarget");
                // The root stays inactive until ShowIndicator, so the clones parented under it do
                // not render.
                _indicatorRoot.SetActive(false);
                Type blinkEyeType = AccessTools.TypeByName("HandItem_BlinkEye");
                // the blink-eye hand item that holds the target effect/lamp references
                HandItem source = null;
                if (blinkEyeType != null)
                {
                    foreach (var obj in Resources.FindObjectsOfTypeAll(blinkEyeType))
                    {
                        source = obj as HandItem;
                        if (source != null) break;
                    }
                }
                if (source != null)
                {
                    var effectField = blinkEyeType.GetField("blinkTargetEffect", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Component effect = effectField == null ? null : effectField.GetValue(source) as Component;
                    if (effect != null)
                    {
                        _targetParticlesGo = Instantiate(effect.gameObject, _indicatorRoot.transform);
                        _targetParticlesGo.transform.localPosition = Vector3.zero;
                        // Looked up by the source component's runtime type so the clone's matching
                        // component is found.
                        _targetParticles = _targetParticlesGo.GetComponent(effect.GetType());
                        _targetParticlesGo.SetActive(false);
                    }
                    var lampField = blinkEyeType.GetField("blinkTargetLamp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Component lamp = lampField == null ? null : lampField.GetValue(source) as Component;
                    if (lamp != null)
                    {
                        _targetLampGo = Instantiate(lamp.gameObject, _indicatorRoot.transform);
                        _targetLampGo.transform.localPosition = Vector3.zero;
                        _targetLamp = _targetLampGo.GetComponent(lamp.GetType());
                        // Written later through SetLampActive when the indicator is shown or
                        // hidden.
                        _lampActiveField = lamp.GetType().GetField("lampActive", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        _targetLampGo.SetActive(false);
                    }
                    // mirror the vanilla blink distance and mask
                    var distField = blinkEyeType.GetField("blinkDistance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (distField != null)
                    {
                        object dist = distField.GetValue(source);
                        // Only a float above 0.1 replaces the default: a value of 0.05 keeps 14,
                        // and 20 becomes the new reach.
                        if (dist is float && (float)dist > 0.1f) _blinkDistance = (float)dist;
                    }
                    var maskField = blinkEyeType.GetField("blinkMask", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (maskField != null)
                    {
                        object mask = maskField.GetValue(source);
                        // Accepts the mask stored either as a LayerMask or as a raw int.
                        if (mask is LayerMask) _blinkMask = ((LayerMask)mask).value;
                        else if (mask is int) _blinkMask = (int)mask;
                    }
                }
                if (_targetParticles == null && _targetLamp == null) BuildFallbackLight();
            }
            catch (Exception ex) { WKLog.Warn("Myopia indicator failed: " + ex.Message); BuildFallbackLight(); }
        }

        /// <summary>
        /// Builds a red point light and a small red sphere (scale 0.18, collider removed) under the
        /// root. Any exception is swallowed, leaving whatever parts were already built.
        /// </summary>
        void BuildFallbackLight()
        {
            try
            {
                // Creates the root here when BuildBlinkEyeVisuals threw before making it.
                if (_indicatorRoot == null) { _indicatorRoot = new GameObject("EvroviaMyopiaBlinkTarget"); _indicatorRoot.SetActive(false); }
                _fallbackLight = _indicatorRoot.AddComponent<Light>();
                _fallbackLight.type = LightType.Point;
                _fallbackLight.color = Color.red; // blink-eye pinpoint
                _fallbackLight.range = 3f;
                _fallbackLight.intensity = 4f;
                _fallbackLight.shadows = LightShadows.None;
                GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                dot.name = "EvroviaMyopiaBlinkDot";
                UnityEngine.Object.Destroy(dot.GetComponent<Collider>());
                dot.transform.SetParent(_indicatorRoot.transform, false);
                dot.transform.localScale = Vector3.one * 0.18f;
                Renderer r = dot.GetComponent<Renderer>();
                if (r != null)
                {
                    // Without the Unlit/Color shader, the sphere keeps its default material.
                    Shader unlit = Shader.Find("Unlit/Color");
                    if (unlit != null) { r.material = new Material(unlit); r.material.color = Color.red; }
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroying the root also destroys its child clones. The fields are nulled so later Show
        /// and Hide calls skip them.
        /// </summary>
        void DestroyIndicator()
        {
            if (_indicatorRoot != null) Destroy(_indicatorRoot);
            _indicatorRoot = null;
            _targetParticles = null;
            _targetParticlesGo = null;
            _targetLamp = null;
            _targetLampGo = null;
            _fallbackLight = null;
        }

        void Update()
        {
            // With no active binding or player, all focus state clears and the blur level is
            // forced to 0, the same level that focusing eases toward.
            if (!_active || _player == null)
            {
                _focusing = false;
                _held = 0f;
                _armed = false;
                _hasTarget = false;
                _wasHeld = false;
                _blurLevel = 0f;
                HideIndicator();
                MyopiaPatch.SetLevel(0f);
                return;
            }
            // Only focus is dropped here, while _held, _armed and _hasTarget are kept. The blur
            // eases back toward 1, and an armed blink can still fire on the first unpaused frame
            // with F up.
            if (PauseState.IsPaused)
            {
                _focusing = false;
                HideIndicator();
                UpdateBlur();
                return;
            }
            try
            {
                // Reattaches the blur to Camera.main if it was lost.
                if (!MyopiaBlurEffect.Active) MyopiaBlurEffect.Ensure(Camera.main);
                bool held = Input.GetKey(KeyCode.F);
                // Release path: the teleport fires only on a frame with F up where arm, charge and
                // target are all set, and then every piece of hold state resets.
                if (!held)
                {
                    if (_armed && _charges > 0 && _hasTarget)
                        DoTeleport();
                    _held = 0f;
                    _armed = false;
                    _focusing = false;
                    _hasTarget = false;
                    _wasHeld = false;
                    HideIndicator();
                    UpdateBlur();
                    return;
                }
                _focusing = true;
                if (!_wasHeld) MyopiaAudio.Play("eye:squish", _player.transform.position);
                _wasHeld = true;
                // Recomputed every held frame, so the armed indicator follows the crosshair until
                // release.
                UpdateBlinkTarget();
                DrainHealth();
                // At 60 fps, about 600 held frames reach 10 seconds. The !_armed check makes the
                // arm sound and log happen once per press.
                _held += Time.unscaledDeltaTime;
                if (_held >= RequiredHold && !_armed)
                {
                    _armed = true;
                    ShowIndicator();
                    MyopiaAudio.Play("eye:recharge", _blinkTarget);
                    WKLog.Info("Myopia: blink target armed (release F to teleport).");
                }
                if (_armed) PositionIndicator();
                UpdateBlur();
            }
            catch (Exception ex) { WKLog.Warn("Myopia focus failed: " + ex.Message); _active = false; HideIndicator(); }
        }

        /// <summary>
        /// Subtracts 0.5 times the unscaled frame time and clamps at 1. For example, health 1.004
        /// with dt 0.016 would become 0.996, so it is stored as 1.0. It writes only when the result
        /// is lower, so health at or below 1 is never raised. A non-float field or any other
        /// failure is swallowed.
        /// </summary>
        void DrainHealth()
        {
            if (_healthField == null) return;
            try
            {
                float health = (float)_healthField.GetValue(_player);
                float drained = Mathf.Max(MinHealth, health - HealthDrainPerSecond * Time.unscaledDeltaTime);
                if (drained < health) _healthField.SetValue(_player, drained);
                if (Time.unscaledTime >= _nextHpLog)
                {
                    _nextHpLog = Time.unscaledTime + 1f;
                    WKLog.Info("Myopia: HP " + drained.ToString("0.0") + ".");
                }
            }
            catch { }
        }

        /// <summary>
        /// Activates the root first, then each child that exists. The particle clone is started
        /// through CallParticle("Play") and the lamp's lampActive is set to true.
        /// </summary>
        void ShowIndicator()
        {
            if (_indicatorRoot == null) return;
            _indicatorRoot.SetActive(true);
            if (_targetParticlesGo != null)
            {
                _targetParticlesGo.SetActive(true);
                if (_targetParticles != null) this.CallParticle("Play");
            }
            if (_targetLampGo != null)
            {
                _targetLampGo.SetActive(true);
                SetLampActive(true);
            }
            if (_fallbackLight != null) _fallbackLight.enabled = true;
        }

        /// <summary>
        /// Reverses ShowIndicator. Each part is null-checked, so it also runs when nothing was
        /// built, and Update calls it on every frame F is up.
        /// </summary>
        void HideIndicator()
        {
            if (_targetParticles != null) this.CallParticle("Stop");
            if (_targetParticlesGo != null) _targetParticlesGo.SetActive(false);
            if (_targetLampGo != null) { SetLampActive(false); _targetLampGo.SetActive(false); }
            if (_fallbackLight != null) _fallbackLight.enabled = false;
            if (_indicatorRoot != null) _indicatorRoot.SetActive(false);
        }

        void SetLampActive(bool active)
        {
            if (_lampActiveField == null || _targetLamp == null) return;
            try
            {
                _lampActiveField.SetValue(_targetLamp, active);
            }
            catch { }
        }

        void PositionIndicator()
        {
            if (_indicatorRoot == null || !_hasTarget) return;
            // Placed 0.2 units above the cast point.
            _indicatorRoot.transform.position = _blinkTarget + Vector3.up * 0.2f;
        }

        /// <summary>
        /// The level moves 0.55 per unscaled second, so going from fully blurred (1) to 0 takes
        /// about 1.8 seconds of focusing, and returning takes as long.
        /// </summary>
        void UpdateBlur()
        {
            float want = _focusing ? 0f : 1f;
            _blurLevel = Mathf.MoveTowards(_blurLevel, want, 0.55f * Time.unscaledDeltaTime);
            MyopiaPatch.SetLevel(_blurLevel);
        }

        /// <summary>
        /// Casts a sphere of the controller's radius along the view. On a hit, the target is the
        /// sphere centre at hit.distance; otherwise it is the full blink distance ahead. A hit at 6
        /// of 14 units gives origin + dir * 6.
        /// </summary>
        void UpdateBlinkTarget()
        {
            Vector3 origin = _cam == null ? _player.transform.position : _cam.position;
            Vector3 dir = _cam == null ? _player.transform.forward : _cam.forward;
            float radius = ControllerRadius();
            RaycastHit hit;
            if (Physics.SphereCast(origin, radius, dir, out hit, _blinkDistance, _blinkMask, QueryTriggerInteraction.Ignore))
                _blinkTarget = origin + dir * hit.distance;
            else
                _blinkTarget = origin + dir * _blinkDistance;
            // Set after every cast, hit or miss.
            _hasTarget = true;
        }

        /// <summary>
        /// Reads the CharacterController field cCon on each call. A missing field or a failure
        /// gives 0.4, and otherwise the radius is at least 0.2, so 0.1 becomes 0.2.
        /// </summary>
        float ControllerRadius()
        {
            try
            {
                FieldInfo ccField = typeof(ENT_Player).GetField("cCon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                CharacterController cc = ccField == null ? null : ccField.GetValue(_player) as CharacterController;
                return cc == null ? 0.4f : Mathf.Max(0.2f, cc.radius);
            }
            catch { return 0.4f; }
        }

        /// <summary>
        /// Forces crouch and clears any grapple before calling Teleport. A charge is spent and a
        /// blur stack added only when Teleport returns without throwing, and spending the last
        /// charge also plays the crush sound.
        /// </summary>
        void DoTeleport()
        {
            if (_teleport == null) return;
            Vector3 dest = _blinkTarget;
            try
            {
                if (_setCrouched != null) _setCrouched.Invoke(_player, new object[] { true });
                if (_clearGrapple != null) _clearGrapple.Invoke(_player, null);
                _teleport.Invoke(_player, new object[] { dest });
                _charges--;
                MyopiaBlurEffect.AddStack();
                MyopiaAudio.Play("eye:warp", dest);
                if (_charges == 0) MyopiaAudio.Play("eye:crush", dest);
                WKLog.Info("Myopia: blinked on F release to " + dest.ToString("0.0")
                    + ", " + _charges + " charge(s) left.");
            }
            catch (Exception ex) { WKLog.Warn("Myopia teleport failed: " + ex.Message); }
        }
    }
}
