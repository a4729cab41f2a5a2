using System;
using UnityEngine;

namespace BrisaVio
{
    // Light from the Violet (and Holly's look and sound). Omen (0..1) and OmenTexture are what
    // HudOverlay.DrawOmen draws across the screen.
    internal class VioletOrb : MonoBehaviour
    {
        private const float Radius = 4f;        // the orb circles the player at this distance
        private const float TurnRate = 18f;     // degrees per second, one turn in 20 s
        private const float StareAngle = 25f;   // within this angle of the view, the player stares into it
        private const float StareRange = 15f;

        internal static VioletOrb Instance;

        // Rises while the player stares into the orb; fades once the orb has passed out of view.
        internal float Omen;
        internal Texture OmenTexture;

        private ENT_Player _player;
        private GameObject _orb;
        private float _angle;
        private bool _staring;
        private bool _holly;

        private void Awake()
        {
            Instance = this;
        }

        internal void Begin(ENT_Player player)
        {
            End();
            if (!BindingState.IsActive("evrovia_light_from_the_violet"))
            {
                if (BindingState.IsActive("evrovia_holly")) WKLog.Info("Holly: no violet orb this run (needs Light from the Violet).");
                return;
            }
            _player = player;
            _holly = BindingState.IsActive("evrovia_holly");
            Color tint = _holly ? new Color(1f, 0.75f, 0.85f) : new Color(0.55f, 0.1f, 1f);
            // Starts at the player's left, so it comes into view a few seconds in.
            _angle = -90f;
            _orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _orb.name = "EvroviaVioletOrb";
            DestroyImmediate(_orb.GetComponent<Collider>());
            _orb.transform.localScale = Vector3.one * 0.4f;
            _orb.transform.position = Target();
            Renderer renderer = _orb.GetComponent<Renderer>();
            renderer.material = new Material(Shader.Find("Unlit/Color"));
            renderer.material.color = tint;
            Light light = _orb.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = tint;
            light.range = 8f;
            light.intensity = 2f;
            string look = _holly ? "EvroviaHollyOmen" : "EvroviaVioletOmen";
            if (OmenTexture == null || OmenTexture.name != look) OmenTexture = MakeTexture(look, tint);
            SpecAudit.LogEffect("evrovia_light_from_the_violet");
            if (_holly) SpecAudit.LogEffect("evrovia_holly");
            WKLog.Info((_holly ? "Holly" : "Light from the Violet") + ": the orb follows the player.");
        }

        internal void End()
        {
            if (_orb != null) Destroy(_orb);
            _orb = null;
            _player = null;
            _staring = false;
            Omen = 0f;
        }

        private void Update()
        {
            try
            {
                if (_orb == null) return;
                if (_player == null) { End(); return; }
                float dt = Time.deltaTime;
                _angle += TurnRate * dt;
                _orb.transform.position = Vector3.MoveTowards(_orb.transform.position, Target(), 6f * dt);
                Camera cam = Camera.main;
                Transform eye = cam == null ? _player.transform : cam.transform;
                Vector3 to = _orb.transform.position - eye.position;
                bool staring = to.magnitude <= StareRange
                    && Vector3.Dot(eye.forward, to.normalized) >= Mathf.Cos(StareAngle * Mathf.Deg2Rad);
                Omen = Mathf.MoveTowards(Omen, staring ? 1f : 0f, (staring ? 0.5f : 0.25f) * dt);
                // Holly sings each time the orb comes into view.
                if (staring && !_staring && _holly)
                    AudioManager.PlaySound("holly_song", _orb.transform.position, 1f, 1f, 1f, 1f, 30f, null, false);
                _staring = staring;
            }
            catch (Exception ex)
            {
                WKLog.Warn("Violet orb failed: " + ex.Message);
                End();
            }
        }

        // A point on the circle around the player, 1.5 m up.
        private Vector3 Target()
        {
            return _player.transform.position + Quaternion.AngleAxis(_angle, Vector3.up) * _player.transform.forward * Radius
                + Vector3.up * 1.5f;
        }

        // The tint, clear in the middle and thick at the edges.
        private static Texture2D MakeTexture(string name, Color tint)
        {
            Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            Color[] px = new Color[256];
            for (int i = 0; i < px.Length; i++)
            {
                float dx = (i % 16 - 7.5f) / 7.5f;
                float dy = (i / 16 - 7.5f) / 7.5f;
                px[i] = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) * 0.8f));
            }
            tex.SetPixels(px);
            tex.Apply();
            tex.name = name;
            return tex;
        }
    }
}
