using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    // Backflip: what the binding does when the player jumps. The jump throws the player
    // backwards, and the view turns a full circle backwards until the player lands.
    internal class BackflipEffect : MonoBehaviour
    {
        private const float BackSpeed = 4f;     // metres per second, backwards
        private const float FlipTime = 0.6f;    // seconds for the full turn

        internal static BackflipEffect Instance;

        private ENT_Player _player;
        private Transform _view;
        private Quaternion _viewBefore;
        private float _elapsed;

        private void Awake()
        {
            Instance = this;
        }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method("ENT_Player:Jump");
                if (target == null) { WKLog.Warn("Backflip: ENT_Player.Jump not found."); return; }
                MethodInfo after = typeof(BackflipEffect).GetMethod("AfterJump", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(after));
                WKLog.Info("Backflip: patched ENT_Player.Jump.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Backflip patch failed: " + ex.Message);
            }
        }

        private static void AfterJump(ENT_Player __instance)
        {
            try
            {
                // A refused jump leaves the player on the ground; one flip at a time.
                if (!BindingState.IsActive("evrovia_backflip") || __instance == null || __instance.IsGrounded()) return;
                if (Instance == null || Instance._player != null) return;
                __instance.velocity -= __instance.transform.forward * BackSpeed;
                Camera cam = __instance.GetComponentInChildren<Camera>();
                Instance._player = __instance;
                Instance._view = cam == null ? null : cam.transform;
                Instance._viewBefore = cam == null ? Quaternion.identity : cam.transform.localRotation;
                Instance._elapsed = 0f;
                SpecAudit.LogEffect("evrovia_backflip");
                WKLog.Info("Backflip: flipping.");
            }
            catch (Exception ex)
            {
                WKLog.Warn("Backflip failed: " + ex.Message);
            }
        }

        private void Update()
        {
            if (ReferenceEquals(_player, null)) return;
            if (_player == null || _view == null || _player.IsGrounded())
            {
                // Landed (or gone): the view is level again.
                if (_view != null) _view.localRotation = _viewBefore;
                _player = null;
                _view = null;
                return;
            }
            _elapsed += Time.deltaTime;
            _view.localRotation = _viewBefore * Quaternion.AngleAxis(-360f * Mathf.Clamp01(_elapsed / FlipTime), Vector3.right);
        }
    }
}
