/*
 * Blurs the screen at a level from 0 to 1 by hooking the game's CRT effect through Harmony, and
 * forwards the same level to MyopiaBlurEffect. A prefix on BaseCRTEffect.ProcessEffect saves each
 * instance's blurSize and blurStrength. While the level is above 0.001 it overwrites them with
 * values lerped toward blurry, and it restores the saved values once the level drops. If no CRT
 * instance has reached that logic, a prefix on FXManager.FXRender writes a radial blur into
 * FXManager's fxData instead. The CRT prefix does nothing while MyopiaBlurEffect is attached to a
 * camera. The game's CRT setting is switched on for the blur, and switched off later only if this
 * class turned it on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    internal static class MyopiaPatch
    {
        /// <summary>
        /// Endpoints for the lerps: level 0 maps to the clear pair and level 1 to the blurry pair,
        /// so blurSize rises while blurStrength falls. The clear values also serve as fallbacks
        /// when a field cannot be read.
        /// </summary>
        private const float ClearBlurSize = 0.02f;
        private const float BlurryBlurSize = 0.95f;
        private const float ClearBlurStrength = 1f;
        private const float BlurryBlurStrength = 0f;
        internal static bool BlurActive;
        internal static float BlurLevel;
        /// <summary>
        /// Set once any CRT instance reaches the blur logic and never cleared, so from then on the
        /// FXManager fallback stays off.
        /// </summary>
        private static bool _crtSeen;
        private static bool _loggedFallback;
        private static Type _fxType;
        private static MethodInfo _fxRender;
        private static FieldInfo _fxDataField;
        private static FieldInfo _fxBlurField;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // AccessTools.Method takes a "Type:Method" string. If this target is missing,
                // neither prefix is installed.
                MethodInfo target = AccessTools.Method("BaseCRTEffect:ProcessEffect");
                if (target == null)
                {
                    WKLog.Warn("Myopia: BaseCRTEffect.ProcessEffect not found; blur unavailable.");
                    return;
                }
                MethodInfo prefix = typeof(MyopiaPatch).GetMethod("BeforeProcessEffect", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                WKLog.Info("Myopia: patched BaseCRTEffect.ProcessEffect for blur.");

                _fxType = AccessTools.TypeByName("FXManager");
                _fxRender = _fxType == null ? null : _fxType.GetMethod("FXRender", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (_fxRender != null)
                {
                    MethodInfo fxPrefix = typeof(MyopiaPatch).GetMethod("BeforeFxRender", BindingFlags.Static | BindingFlags.NonPublic);
                    harmony.Patch(_fxRender, prefix: new HarmonyMethod(fxPrefix));
                    _fxDataField = _fxType.GetField("fxData", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (_fxDataField != null)
                    {
                        // The radial blur field is looked up on the declared type of fxData.
                        _fxBlurField = _fxDataField.FieldType.GetField("screenRadialBlur", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    WKLog.Info("Myopia: FXManager radial-blur fallback armed.");
                }
            }
            catch (Exception ex)
            {
                WKLog.Warn("Myopia: ProcessEffect patch failed: " + ex.Message);
            }
        }

        internal static void Refresh()
        {
            // Blur is driven directly by SetLevel from the binding.
        }

        internal static void SetLevel(float level)
        {
            BlurLevel = Mathf.Clamp01(level);
            // Uses the same 0.001 threshold that MyopiaBlurEffect uses to enable itself.
            BlurActive = BlurLevel > 0.001f;
            MyopiaBlurEffect.SetLevel(BlurLevel);
            if (!BlurActive)
            {
                // Turning blur off releases the CRT setting. Instance values are restored on each
                // instance's next ProcessEffect.
                ForceCrtSetting(false);
            }
        }

        internal static void Reset()
        {
            BlurActive = false;
            BlurLevel = 0f;
            MyopiaBlurEffect.SetLevel(0f);
            // Originals is kept, so instances with saved values are still restored on their next
            // ProcessEffect.
            ForceCrtSetting(false);
        }

        // Called before vanilla CRT code rewrites its shader parameters each
        // frame. While the blur is active we substitute the blur values.
        private static void BeforeProcessEffect(object __instance)
        {
            if (__instance == null)
            {
                return;
            }
            try
            {
                Component component = __instance as Component;
                Behaviour behaviour = __instance as Behaviour;
                if (component == null || behaviour == null)
                {
                    return;
                }
                // While the camera blur is attached, this prefix neither writes blur values nor
                // restores saved ones.
                if (MyopiaBlurEffect.Active)
                {
                    return;
                }
                // Keys saved values by RuntimeHelpers.GetHashCode, the object identity hash, so
                // overrides of GetHashCode play no part.
                int id = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(__instance);
                _crtSeen = true;
                if (BlurActive)
                {
                    // Disabled instances are neither recorded nor changed while blur is on.
                    if (!behaviour.isActiveAndEnabled)
                    {
                        return;
                    }
                    // Values are captured only the first time an instance is seen, so later frames
                    // never overwrite them with already-blurred values.
                    if (!Originals.ContainsKey(id))
                    {
                        Originals[id] = new float[] { ReadFloat(__instance, "blurSize", ClearBlurSize), ReadFloat(__instance, "blurStrength", ClearBlurStrength) };
                        WKLog.Info("Myopia: blur instance '" + component.gameObject.name + "' (" + component.GetType().Name + ") patched (size " + Originals[id][0].ToString("0.00") + ", strength " + Originals[id][1].ToString("0.00") + ").");
                    }
                    // Runs every frame while blur is on, but it only writes the setting when the
                    // setting is currently off.
                    ForceCrtSetting(true);
                    // Example: BlurLevel 0.5 gives blurSize 0.02 + 0.93 * 0.5 = 0.485 and
                    // blurStrength 1 - 0.5 = 0.5.
                    WriteFloat(__instance, "blurSize", Mathf.Lerp(ClearBlurSize, BlurryBlurSize, BlurLevel));
                    WriteFloat(__instance, "blurStrength", Mathf.Lerp(ClearBlurStrength, BlurryBlurStrength, BlurLevel));
                }
                else if (Originals.ContainsKey(id))
                {
                    // Blur off: restore this instance to its clear values
                    // exactly once, then leave it alone.
                    float[] original = Originals[id];
                    WriteFloat(__instance, "blurSize", original[0]);
                    WriteFloat(__instance, "blurStrength", original[1]);
                    Originals.Remove(id);
                }
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    WKLog.Warn("Myopia blur prefix failed: " + ex.Message);
                }
            }
        }

        private static void BeforeFxRender()
        {
            // Skipped when blur is off, once any CRT instance has run, or when fxData or its
            // screenRadialBlur field was not found.
            if (!BlurActive || _crtSeen || _fxDataField == null || _fxBlurField == null)
            {
                return;
            }
            try
            {
                object fxData = _fxDataField.GetValue(null);
                if (fxData != null)
                {
                    // Maps the level linearly onto 0..0.25; for example, 0.4 writes 0.1.
                    _fxBlurField.SetValue(fxData, Mathf.Lerp(0f, 0.25f, BlurLevel));
                }
                if (!_loggedFallback)
                {
                    _loggedFallback = true;
                    WKLog.Warn("Myopia: no CRT processed a frame; using FXManager screenRadialBlur fallback.");
                }
            }
            catch
            {
            }
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            FieldInfo[] found;
            // Caches the blurSize and blurStrength fields per concrete type. Either entry is null
            // when the type lacks that field.
            if (Fields.TryGetValue(type, out found))
            {
                return found;
            }
            found = new FieldInfo[]
            {
                type.GetField("blurSize", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic),
                type.GetField("blurStrength", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            };
            Fields[type] = found;
            return found;
        }

        private static float ReadFloat(object instance, string name, float fallback)
        {
            FieldInfo[] pair = FieldsOf(instance.GetType());
            // Any name other than blurSize selects the blurStrength slot.
            FieldInfo field = name == "blurSize" ? pair[0] : pair[1];
            if (field == null)
            {
                return fallback;
            }
            object value = field.GetValue(instance);
            // Falls back when the field is missing or does not hold a float.
            return value is float ? (float)value : fallback;
        }

        private static void WriteFloat(object instance, string name, float value)
        {
            FieldInfo[] pair = FieldsOf(instance.GetType());
            FieldInfo field = name == "blurSize" ? pair[0] : pair[1];
            if (field != null)
            {
                field.SetValue(instance, value);
            }
        }

        private static void ForceCrtSetting(bool enabled)
        {
            try
            {
                // The settings object and its crtEffect field are looked up once and cached. If
                // SettingsManager.settings is null, the lookup repeats on the next call.
                if (_settings == null)
                {
                    Type managerType = AccessTools.TypeByName("SettingsManager");
                    if (managerType == null)
                    {
                        return;
                    }
                    FieldInfo settingsField = managerType.GetField("settings", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _settings = settingsField == null ? null : settingsField.GetValue(null);
                    if (_settings != null)
                    {
                        _crtSettingField = _settings.GetType().GetField("crtEffect", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                }
                if (_settings == null || _crtSettingField == null)
                {
                    return;
                }
                if (enabled)
                {
                    // Only a switch from off to on is recorded in _forcedCrt, so disabling later
                    // never turns off a CRT effect the player had already enabled.
                    bool current = (bool)_crtSettingField.GetValue(_settings);
                    if (!current)
                    {
                        _crtSettingField.SetValue(_settings, true);
                        _forcedCrt = true;
                        if (!_loggedCrtSetting)
                        {
                            _loggedCrtSetting = true;
                            WKLog.Warn("Myopia: CRT effect was disabled in settings; enabling it for the blur.");
                        }
                    }
                }
                else if (_forcedCrt)
                {
                    _crtSettingField.SetValue(_settings, false);
                    _forcedCrt = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Limits the prefix's exception warning to the first one.
        /// </summary>
        private static bool _warned;
        private static object _settings;
        private static FieldInfo _crtSettingField;
        private static bool _forcedCrt;
        private static bool _loggedCrtSetting;
        /// <summary>
        /// Saved clear values per CRT instance, keyed by identity hash: index 0 holds blurSize and
        /// index 1 holds blurStrength.
        /// </summary>
        private static readonly Dictionary<int, float[]> Originals = new Dictionary<int, float[]>();
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();
    }
}
