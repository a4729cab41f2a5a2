/*
 * Plays named sounds through the game's UT_AudioClipHandler, which is reached only by reflection.
 * Play resolves a handler and skips keys the handler reports as missing. It then tries
 * PlaySound(string, Vector3), then PlaySound(string), and last GetSound with
 * AudioSource.PlayClipAtPoint. ResolveHandler prefers an active handler in a loaded scene and
 * searches at most once per second. When none is found, it builds a persistent handler of its own
 * by copying the clip groups of the first handler that has any. Shutdown destroys that built
 * object and clears all cached state, including the once-only warning flag.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    internal static class MyopiaAudio
    {
        /// <summary>
        /// The handler in use: either one found in a scene or the one built onto _handlerObject.
        /// </summary>
        private static object _handler;
        /// <summary>
        /// Set only when this class built its own handler, which Shutdown destroys.
        /// </summary>
        private static GameObject _handlerObject;
        private static Type _handlerType;
        private static bool _warned;
        /// <summary>
        /// Unscaled time before which ResolveHandler will not search again.
        /// </summary>
        private static float _nextResolve;

        internal static void Play(string key, Vector3 position)
        {
            try
            {
                ResolveHandler();
                if (_handler == null)
                {
                    WarnOnce("Myopia audio: no UT_AudioClipHandler available.");
                    return;
                }
                Type type = _handler.GetType();
                // HasSound gate: skip silently when the clip group is missing.
                MethodInfo hasSound = type.GetMethod("HasSound", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                if (hasSound != null)
                {
                    object has = hasSound.Invoke(_handler, new object[] { key });
                    // Only an explicit false skips the sound. A non-bool result or a missing
                    // HasSound falls through to playing.
                    if (has is bool && !((bool)has))
                    {
                        return;
                    }
                }
                // The positional overload is preferred. The plain overload is used only if it is
                // absent, and the clip fallback only if neither exists.
                MethodInfo at = type.GetMethod("PlaySound", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(Vector3) }, null);
                if (at != null)
                {
                    at.Invoke(_handler, new object[] { key, position });
                    return;
                }
                MethodInfo plain = type.GetMethod("PlaySound", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                if (plain != null)
                {
                    plain.Invoke(_handler, new object[] { key });
                    return;
                }
                AudioClip clip = GetClip(key);
                if (clip != null)
                {
                    AudioSource.PlayClipAtPoint(clip, position);
                }
            }
            catch (Exception ex)
            {
                WarnOnce("Myopia audio failed: " + ex.Message);
            }
        }

        internal static void Shutdown()
        {
            if (_handlerObject != null)
            {
                UnityEngine.Object.Destroy(_handlerObject);
            }
            _handlerObject = null;
            _handler = null;
            _handlerType = null;
            _warned = false;
            _nextResolve = 0f;
        }

        private static void ResolveHandler()
        {
            if (_handler != null)
            {
                // Casting to UnityEngine.Object lets the overloaded == catch a destroyed handler,
                // which a plain object null check would miss.
                UnityEngine.Object alive = _handler as UnityEngine.Object;
                if (alive == null)
                {
                    _handler = null;
                    _handlerObject = null;
                }
            }
            if (_handler != null)
            {
                return;
            }
            if (Time.unscaledTime < _nextResolve)
            {
                return;
            }
            // Limits the FindObjectsOfTypeAll search to once per second while no handler exists.
            // For example, a miss at time 10.2 means no retry before 11.2.
            _nextResolve = Time.unscaledTime + 1f;

            _handlerType = AccessTools.TypeByName("UT_AudioClipHandler");
            if (_handlerType == null)
            {
                return;
            }
            UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(_handlerType);
            for (int i = 0; i < found.Length; i++)
            {
                Component c = found[i] as Component;
                // Requires an object in a loaded scene that is active in the hierarchy, which
                // excludes prefabs, assets and disabled handlers.
                if (c != null && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy)
                {
                    _handler = c;
                    return;
                }
            }
            // Every found handler is passed on, including prefabs and inactive ones, as candidates
            // for borrowing clip groups.
            BuildFromBlinkEyePrefab(found);
        }

        private static void BuildFromBlinkEyePrefab(UnityEngine.Object[] handlers)
        {
            try
            {
                // Borrow the prefab whose groups actually hold clips (Blink Eye).
                object prefab = null;
                // Picks the first candidate whose groups field holds a non-empty list.
                for (int i = 0; i < handlers.Length; i++)
                {
                    Component c = handlers[i] as Component;
                    if (c == null)
                    {
                        continue;
                    }
                    FieldInfo groupsField = c.GetType().GetField("groups", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    IList groups = groupsField == null ? null : groupsField.GetValue(c) as IList;
                    if (groups != null && groups.Count > 0)
                    {
                        prefab = c;
                        break;
                    }
                }
                if (prefab == null)
                {
                    return;
                }
                _handlerObject = new GameObject("EvroviaMyopiaAudio");
                // DontDestroyOnLoad keeps the built handler across scene loads, so it is reused
                // until it is destroyed or Shutdown runs.
                UnityEngine.Object.DontDestroyOnLoad(_handlerObject);
                _handlerObject.AddComponent<AudioSource>();
                Component handler = _handlerObject.AddComponent(_handlerType);

                FieldInfo ownGroups = _handlerType.GetField("groups", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo srcGroups = prefab.GetType().GetField("groups", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (ownGroups != null && srcGroups != null)
                {
                    // The groups value is assigned as is, so the built handler refers to the same
                    // list object as the source.
                    ownGroups.SetValue(handler, srcGroups.GetValue(prefab));
                }
                MethodInfo init = _handlerType.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (init != null)
                {
                    // Initialize runs after the groups are copied, if the handler type defines it.
                    init.Invoke(handler, null);
                }
                _handler = handler;
                WKLog.Info("Myopia: built dedicated Blink Eye audio handler.");
            }
            catch (Exception ex)
            {
                WarnOnce("Myopia audio setup failed: " + ex.Message);
            }
        }

        private static AudioClip GetClip(string key)
        {
            try
            {
                if (_handler == null)
                {
                    return null;
                }
                MethodInfo getSound = _handler.GetType().GetMethod("GetSound", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                // Returns null when GetSound is missing, returns something other than an
                // AudioClip, or throws.
                return getSound == null ? null : getSound.Invoke(_handler, new object[] { key }) as AudioClip;
            }
            catch
            {
                return null;
            }
        }

        private static void WarnOnce(string message)
        {
            // One flag covers every warning, so after the first one only Shutdown lets another
            // through.
            if (_warned)
            {
                return;
            }
            _warned = true;
            WKLog.Warn(message);
        }
    }
}
