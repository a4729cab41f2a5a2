/*
 * Runs a periodic camera shake while the evrovia_gamma binding is active. Ensure reuses an
 * existing component or adds one to the main camera's object. It also looks up the game's camera
 * control component by type name and schedules the first shake 6 to 10 seconds out. Update then
 * opens a 2-second shake window each time that time is reached. Inside the window it calls
 * ShakeCamera(0.6) on the camera control by reflection every 0.1 seconds and polls the player's
 * IsGrounded(true) at the same rate.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    /// <summary>
    /// Gamma: camera shake every 6-10s, lasting 2s. While the camera shakes, it checks whether the player
    /// leaves the ground.
    /// </summary>
    internal class GammaEffect : MonoBehaviour
    {
        private static GammaEffect _instance;
        private float _nextShake;
        private float _shakeUntil;
        private float _nextShakeTick;
        private bool _jumped;
        private float _nextJumpCheck;
        private Component _cameraControl;
        private MethodInfo _shakeCamera;

        /// <summary>
        /// Returns at once after the first success. When there is neither an existing component nor
        /// a main camera, nothing is armed, so a later call has to retry.
        /// </summary>
        internal static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }
            var found = FindObjectOfType<GammaEffect>();
            if (found == null)
            {
                Camera cam = Camera.main;
                if (cam == null)
                {
                    return;
                }
                found = cam.gameObject.AddComponent<GammaEffect>();
            }
            _instance = found;
            found._cameraControl = FindCameraControl();
            found._nextShake = Time.time + UnityEngine.Random.Range(6f, 10f);
            WKLog.Info("Gamma: camera shake armed.");
        }

        private static Component FindCameraControl()
        {
            try
            {
                // Any failure yields null: a missing type, no live object or a thrown exception.
                // Update reads null as "not found yet".
                Type t = AccessTools.TypeByName("CL_CameraControl");
                if (t == null)
                {
                    return null;
                }
                return FindObjectOfType(t) as Component;
            }
            catch
            {
                return null;
            }
        }

        private void Update()
        {
            if (!BindingState.IsActive("evrovia_gamma"))
            {
                return;
            }
            if (Time.time >= _nextShake)
            {
                _shakeUntil = Time.time + 2f;
                // The next shake is counted from the end of this one. A shake starting at t=20
                // runs to 22, and the next starts between 28 and 32.
                _nextShake = _shakeUntil + UnityEngine.Random.Range(6f, 10f);
                _jumped = false;
                _nextJumpCheck = 0f;
                _nextShakeTick = 0f;
                WKLog.Info("Gamma: shake started.");
            }
            if (Time.time < _shakeUntil)
            {
                // The camera control may not exist yet when arming, so it is looked up again on
                // each shaking frame until found. ShakeCamera(float) is resolved once it is.
                if (_cameraControl == null)
                {
                    _cameraControl = FindCameraControl();
                }
                if (_cameraControl != null && _shakeCamera == null)
                {
                    _shakeCamera = _cameraControl.GetType().GetMethod("ShakeCamera",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                        new[] { typeof(float) }, null);
                }
                // Throttles shaking to one call per 0.1 seconds, about 20 calls in a 2-second
                // window.
                if (Time.time >= _nextShakeTick)
                {
                    _nextShakeTick = Time.time + 0.1f;
                    if (_shakeCamera != null)
                    {
                        try { _shakeCamera.Invoke(_cameraControl, new object[] { 0.6f }); } catch { }
                    }
                }
                ENT_Player player = ENT_Player.GetPlayer();
                if (player != null && Time.time >= _nextJumpCheck)
                {
                    _nextJumpCheck = Time.time + 0.1f;
                    try
                    {
                        // IsGrounded(bool) is looked up on every check. A missing method, a true
                        // result or an exception leaves the flag as it was.
                        MethodInfo m = typeof(ENT_Player).GetMethod("IsGrounded",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                            new[] { typeof(bool) }, null);
                        if (m != null && !(bool)m.Invoke(player, new object[] { true }))
                        {
                            _jumped = true;
                        }
                    }
                    catch { }
                }
            }
            else if (_jumped)
            {
                // The flag only covers a single shake window and is cleared once that window has
                // passed.
                _jumped = false;
            }
        }
    }
}
