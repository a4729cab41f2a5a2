/*
 * Adds game-mode effects through Harmony patches and reflection. A prefix on the fresh-gamemode
 * start builds a shuffled pool of unlocked bindings whose titles match a fixed list. It queues up
 * to five of them in a static list, and ActivateFallback activates them once a player exists. A
 * postfix on handhold initialization retunes each handhold and attaches a breakable component
 * while an "unstable" binding is active. VanillaAssets reads the game's combined asset database:
 * the pool uses it when the gamemode offers no bindings, and it also grants a trinket's perks,
 * items and pouches. Most failures are caught and either logged or dropped.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaVio
{
    // ---------------------------------------------------------------
    // Take Five: when selected, up to five random unlocked vanilla
    // bindings are queued before a fresh gamemode starts and activated
    // once the player exists. Save data is left untouched; bindings
    // left in it by older versions are cleaned out.
    // ---------------------------------------------------------------
    internal static class TakeFiveEffect
    {
        /// <summary>
        /// Canonical titles. Trinket titles and names are compared to these after Normalize, so
        /// "pitons-and-beans" resolves to "Pitons and Beans". The same list drives the loose
        /// save-data cleanup and the one-time warnings for titles that could not be resolved.
        /// </summary>
        internal static readonly string[] VanillaBindings = new string[]
        {
            "Hunted", "High Gravity", "Half Inventory", "Pitons and Beans", "No Shops",
            "No Perks", "Survival Mode", "Weakened Arms", "Roach Mode"
        };

        private static readonly HashSet<string> InjectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Trinket objects waiting for ActivateFallback. BeforeStartFresh clears the list on every
        /// start, so a queue that was never activated does not carry into the next run. Slots may
        /// be set to null while the queue drains.
        /// </summary>
        private static readonly List<object> PendingFallback = new List<object>();
        /// <summary>
        /// Titles already reported as missing. Each missing title is warned about once per process,
        /// however many gamemodes start.
        /// </summary>
        private static readonly HashSet<string> LoggedMissingTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static bool _injectedThisRun;
        private static string _gamemodeName;

        /// <summary>
        /// The prefix is found by name with static non-public flags, so renaming BeforeStartFresh
        /// or changing its access would make the lookup return null. If the game method is missing,
        /// nothing is patched and Take Five never queues anything.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo start = AccessTools.Method("M_Gamemode:StartFreshGamemode");
                if (start == null) { WKLog.Warn("Take Five: M_Gamemode.StartFreshGamemode not found."); return; }
                MethodInfo before = typeof(TakeFiveEffect).GetMethod("BeforeStartFresh",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(start, prefix: new HarmonyMethod(before));
                WKLog.Info("Take Five: patched M_Gamemode.StartFreshGamemode.");
            }
            catch (Exception ex) { WKLog.Warn("Take Five patch failed: " + ex.Message); }
        }

        /// <summary>
        /// The live binding state is checked first. Otherwise the ids that VanillaItemGrant reads
        /// from save for this gamemode are scanned, and any id containing "take_five" counts, in
        /// any case: "Evrovia_Take_Five" lowers to "evrovia_take_five" and matches. An exception or
        /// a null set means not selected.
        /// </summary>
        private static bool Selected(object gamemode)
        {
            if (BindingState.IsActive("evrovia_take_five")) { return true; }
            try
            {
                HashSet<string> selected = VanillaItemGrant.ReadSelectedFromSave(gamemode);
                if (selected == null) { return false; }
                foreach (string id in selected)
                {
                    if (!string.IsNullOrEmpty(id) && id.ToLowerInvariant().Contains("take_five")) { return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Harmony prefix that returns void, so the original StartFreshGamemode always runs
        /// afterwards. The queue is cleared before the selection check, so an unselected start
        /// leaves nothing pending. Legacy save entries are cleaned before the pool is built.
        /// </summary>
        private static void BeforeStartFresh(object __instance)
        {
            try
            {
                PendingFallback.Clear();
                if (!Selected(__instance)) { return; }
                CleanLegacyInjected(__instance);
                List<object> pool = BuildPool(__instance);
                if (pool.Count == 0) { WKLog.Warn("Take Five: no vanilla bindings resolved."); return; }
                // The pool is already shuffled, so taking its first entries gives a random subset.
                // With 3 resolved bindings all 3 are queued; with all 9 resolved, 5 are queued.
                int count = Mathf.Min(5, pool.Count);
                for (int i = 0; i < count; i++) { PendingFallback.Add(pool[i]); }
                StringBuilder titles = new StringBuilder();
                for (int i = 0; i < PendingFallback.Count; i++)
                {
                    if (titles.Length > 0) { titles.Append(", "); }
                    titles.Append(TitleOf(PendingFallback[i]));
                }
                WKLog.Info("Take Five: queued " + PendingFallback.Count + " vanilla bindings (no save data change): " + titles + ".");
            }
            catch (Exception ex) { WKLog.Warn("Take Five queue failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns early while no player exists and leaves the queue intact, so a later call can
        /// still activate it. Activate is called with 1f on each queued trinket. If
        /// Trinket.Activate cannot be found, the queue is dropped instead. If one activation
        /// throws, the loop stops before the final Clear, and the entries after it stay queued for
        /// the next call.
        /// </summary>
        internal static void ActivateFallback()
        {
            if (PendingFallback.Count == 0) { return; }
            try
            {
                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null) { return; }
                MethodInfo activate = AccessTools.Method("Trinket:Activate");
                if (activate == null) { PendingFallback.Clear(); return; }
                StringBuilder titles = new StringBuilder();
                for (int i = 0; i < PendingFallback.Count; i++)
                {
                    object trinket = PendingFallback[i];
                    if (trinket == null) { continue; }
                    // Taken off the queue before it is activated, so a throw further on never
                    // activates it again.
                    PendingFallback[i] = null;
                    activate.Invoke(trinket, new object[] { 1f });
                    if (titles.Length > 0) { titles.Append(", "); }
                    titles.Append(TitleOf(trinket));
                }
                // Removes the nulled slots so the Count == 0 early return fires on the next call.
                PendingFallback.Clear();
                WKLog.Info("Take Five: activated fallback bindings: " + titles + ".");
            }
            catch (Exception ex) { WKLog.Warn("Take Five fallback failed: " + ex.Message); }
        }

        /// <summary>
        /// Reads this gamemode's active trinket id list from save data and removes every id that
        /// loosely matches a vanilla title. The list is written back only when something was
        /// removed. A missing gamemode name or list makes this a no-op.
        /// </summary>
        private static void CleanLegacyInjected(object gamemode)
        {
            try
            {
                string gamemodeName = ReadGamemodeName(gamemode);
                if (string.IsNullOrEmpty(gamemodeName)) { return; }
                List<string> active = ReadActiveTrinkets(gamemodeName);
                if (active == null) { return; }
                int removed = 0;
                // Walks backwards so RemoveAt never shifts an index that has not been visited yet.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    if (MatchesVanillaBinding(active[i])) { active.RemoveAt(i); removed++; }
                }
                // The log line depends on the write succeeding. When nothing was removed, save
                // data is not written at all.
                if (removed > 0 && WriteActiveTrinkets(gamemodeName, active))
                {
                    WKLog.Info("Take Five: cleaned " + removed + " leftover vanilla binding(s) from save data.");
                }
            }
            catch (Exception ex) { WKLog.Warn("Take Five legacy cleanup failed: " + ex.Message); }
        }

        /// <summary>
        /// Loose test on normalized strings: the two are equal, or either one contains the other.
        /// "roach_mode_binding" becomes "roachmodebinding", which contains "roachmode", so it
        /// matches. Because the test runs both ways, a fragment such as "shops" also matches "No
        /// Shops".
        /// </summary>
        private static bool MatchesVanillaBinding(string value)
        {
            if (string.IsNullOrEmpty(value)) { return false; }
            string normalized = Normalize(value);
            for (int i = 0; i < VanillaBindings.Length; i++)
            {
                string binding = Normalize(VanillaBindings[i]);
                if (normalized == binding || normalized.Contains(binding) || binding.Contains(normalized)) { return true; }
            }
            return false;
        }

        internal static void Restore()
        {
            _injectedThisRun = false;
            _gamemodeName = null;
            InjectedIds.Clear();
        }

        /// <summary>
        /// Prefers the gamemode's availableTrinkets.bindings list. When that is absent or empty, it
        /// falls back to every catalogue trinket and keeps only those flagged isBinding, because
        /// the catalogue also holds other trinkets. Each kept entry must be unlocked and must
        /// exactly match a canonical title. The seen set allows one trinket per title, so the pool
        /// never exceeds nine entries.
        /// </summary>
        private static List<object> BuildPool(object gamemode)
        {
            List<object> pool = new List<object>();
            try
            {
                IList source = null;
                bool fromGamemode = false;
                if (gamemode != null)
                {
                    FieldInfo availableField = gamemode.GetType().GetField("availableTrinkets", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    object available = availableField == null ? null : availableField.GetValue(gamemode);
                    if (available != null)
                    {
                        FieldInfo bindingsField = available.GetType().GetField("bindings", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        source = bindingsField == null ? null : bindingsField.GetValue(available) as IList;
                        // Only a non-empty list counts as coming from the gamemode. An empty one
                        // falls through to the catalogue, where the isBinding filter applies.
                        fromGamemode = source != null && source.Count > 0;
                    }
                }
                if (source == null || source.Count == 0) { source = VanillaAssets.Trinkets(); }
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; source != null && i < source.Count; i++)
                {
                    object trinket = source[i];
                    if (trinket == null || !IsUnlocked(trinket)) { continue; }
                    if (!fromGamemode && !IsBinding(trinket)) { continue; }
                    string title = TitleOf(trinket);
                    string id = IdOf(trinket);
                    // The title is tried first; the object name is used only when the title does
                    // not match. The canonical spelling returned becomes the dedup key.
                    string match = MatchVanillaTitle(title) ?? MatchVanillaTitle(id);
                    if (match != null && seen.Add(match)) { pool.Add(trinket); }
                }
                // A title absent from seen was not resolved from either source.
                // LoggedMissingTitles keeps the warning to one per title.
                for (int i = 0; i < VanillaBindings.Length; i++)
                {
                    if (!seen.Contains(VanillaBindings[i]) && LoggedMissingTitles.Add(VanillaBindings[i]))
                    {
                        WKLog.Warn("Take Five: vanilla binding not found: " + VanillaBindings[i] + ".");
                    }
                }
            }
            catch (Exception ex) { WKLog.Warn("Take Five pool failed: " + ex.Message); }
            // Fisher–Yates shuffle. Range(0, i + 1) excludes its int maximum, so j falls in 0..i.
            // For 3 entries: at i=2, j is one of 0..2; at i=1, j is 0 or 1. The loop sits outside
            // the try, so a pool left partial by an exception is still shuffled.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                object swap = pool[i];
                pool[i] = pool[j];
                pool[j] = swap;
            }
            return pool;
        }

        /// <summary>
        /// Exact match after normalization, returning the canonical title so spellings collapse to
        /// one key. "HIGH-GRAVITY" becomes "highgravity", which returns "High Gravity". Null or
        /// empty input returns null.
        /// </summary>
        private static string MatchVanillaTitle(string value)
        {
            if (string.IsNullOrEmpty(value)) { return null; }
            string normalized = Normalize(value);
            for (int i = 0; i < VanillaBindings.Length; i++)
            {
                if (Normalize(VanillaBindings[i]) == normalized) { return VanillaBindings[i]; }
            }
            return null;
        }

        /// <summary>
        /// Lowercases with the invariant culture and keeps only letters and digits, so "Pitons and
        /// Beans" becomes "pitonsandbeans". char.IsLetterOrDigit also keeps non-ASCII letters. A
        /// null value throws, so callers check for empty first.
        /// </summary>
        private static string Normalize(string value)
        {
            string lower = value.ToLowerInvariant();
            StringBuilder sb = new StringBuilder(lower.Length);
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (char.IsLetterOrDigit(c)) { sb.Append(c); }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A missing field counts as not a binding. A field that is not a bool fails the cast and
        /// is caught as false.
        /// </summary>
        private static bool IsBinding(object trinket)
        {
            try
            {
                FieldInfo f = trinket.GetType().GetField("isBinding", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return f != null && (bool)f.GetValue(trinket);
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike IsBinding, a missing IsUnlocked method counts as unlocked. A call that throws
        /// counts as locked, as does the AmbiguousMatchException that GetMethod raises when the
        /// method is overloaded.
        /// </summary>
        private static bool IsUnlocked(object trinket)
        {
            try
            {
                MethodInfo m = trinket.GetType().GetMethod("IsUnlocked", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return m == null || (bool)m.Invoke(trinket, null);
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the non-empty string "title" field, or else the Unity object name. For a non-Unity
        /// object without a title, it returns null.
        /// </summary>
        private static string TitleOf(object trinket)
        {
            try
            {
                FieldInfo f = trinket.GetType().GetField("title", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                string title = f == null ? null : f.GetValue(trinket) as string;
                if (!string.IsNullOrEmpty(title)) { return title; }
            }
            catch { }
            return IdOf(trinket);
        }

        private static string IdOf(object trinket)
        {
            // The comparison uses Unity's overloaded equality on UnityEngine.Object, so a
            // destroyed object also yields null.
            UnityEngine.Object obj = trinket as UnityEngine.Object;
            return obj == null ? null : obj.name;
        }

        /// <summary>
        /// Prefers GetGamemodeName(bool), called with true. If that method is missing or returns
        /// empty, it reads the gamemodeName field. Any exception gives null, which makes the
        /// cleanup skip.
        /// </summary>
        private static string ReadGamemodeName(object gamemode)
        {
            try
            {
                MethodInfo getter = gamemode.GetType().GetMethod("GetGamemodeName",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(bool) }, null);
                if (getter != null)
                {
                    string name = getter.Invoke(gamemode, new object[] { true }) as string;
                    if (!string.IsNullOrEmpty(name)) { return name; }
                }
                FieldInfo f = gamemode.GetType().GetField("gamemodeName", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return f == null ? null : f.GetValue(gamemode) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Calls GetGamemodeTrinkets(name) on the save object. The result must be a
        /// List&lt;string&gt;; any other type gives null. CleanLegacyInjected edits the returned
        /// list and passes that same list to SetGamemodeTrinkets.
        /// </summary>
        private static List<string> ReadActiveTrinkets(string gamemodeName)
        {
            try
            {
                object saveData = SaveDataInstance();
                if (saveData == null) { return null; }
                MethodInfo m = saveData.GetType().GetMethod("GetGamemodeTrinkets", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return m == null ? null : m.Invoke(saveData, new object[] { gamemodeName }) as List<string>;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns true only when SetGamemodeTrinkets was found and invoked without throwing. The
        /// save object is looked up again rather than reused from the read.
        /// </summary>
        private static bool WriteActiveTrinkets(string gamemodeName, List<string> active)
        {
            try
            {
                object saveData = SaveDataInstance();
                if (saveData == null) { return false; }
                MethodInfo m = saveData.GetType().GetMethod("SetGamemodeTrinkets", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (m == null) { return false; }
                m.Invoke(saveData, new object[] { gamemodeName, active });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the static saveData field of StatManager anew on each call. A missing type or
        /// field gives null, which both callers treat as "no save".
        /// </summary>
        private static object SaveDataInstance()
        {
            try
            {
                Type statManager = AccessTools.TypeByName("StatManager");
                if (statManager == null) { return null; }
                FieldInfo f = statManager.GetField("saveData", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                return f == null ? null : f.GetValue(null);
            }
            catch { return null; }
        }
    }

    // ---------------------------------------------------------------
    // Flickering title text: pulses the alpha of any component with a
    // color property.
    // ---------------------------------------------------------------
    internal class TitleFlicker : MonoBehaviour
    {
        /// <summary>
        /// Any component will do; its "color" property is found by reflection. A component without
        /// one leaves _colorProperty null, and Update then does nothing.
        /// </summary>
        private Component _text;
        private PropertyInfo _colorProperty;
        private Color _baseColor = Color.white;

        /// <summary>
        /// Must run before Update has any effect. The base color is captured once here, so later
        /// color changes made by other code lose their RGB when the next frame writes the stored
        /// color back. If the read fails, the base stays white.
        /// </summary>
        internal void Setup(Component text)
        {
            _text = text;
            if (text == null) { return; }
            _colorProperty = text.GetType().GetProperty("color");
            if (_colorProperty != null)
            {
                try { _baseColor = (Color)_colorProperty.GetValue(text, null); }
                catch { }
            }
        }

        private void Update()
        {
            if (_text == null || _colorProperty == null) { return; }
            try
            {
                // |sin(3.2·t)| runs from 0 to 1, so alpha spans 0.55 to 1.0 and repeats every
                // π/3.2 ≈ 0.98 s. At t=0 alpha is 0.55; near t=0.49 the sine is 1 and alpha is
                // 1.0. Unscaled time keeps the pulse going when timeScale is 0.
                float alpha = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3.2f));
                Color color = _baseColor;
                color.a = alpha;
                _colorProperty.SetValue(_text, color, null);
            }
            catch { }
        }
    }

    // ---------------------------------------------------------------
    // Tween teardown for an object and all of its children. Resolves
    // DG.Tweening.DOTween.Kill by reflection; any bool parameter is
    // passed as false.
    // ---------------------------------------------------------------
    internal static class TweenSafety
    {
        /// <summary>
        /// Set on the first lookup even when it fails, so the reflection search runs only once. If
        /// DOTween is absent, _kill stays null and KillFor is a no-op.
        /// </summary>
        private static bool _resolved;
        private static MethodInfo _kill;

        /// <summary>
        /// Kills tweens targeting the root object, then every Transform and Component below it,
        /// inactive children included. The root's own transform and components are part of those
        /// lists.
        /// </summary>
        internal static void KillFor(GameObject root)
        {
            if (root == null) { return; }
            Resolve();
            if (_kill == null) { return; }
            try
            {
                Kill(root);
                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i] != null) { Kill(transforms[i]); }
                }
                Component[] components = root.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < components.Length; i++)
                {
                    if (components[i] != null) { Kill(components[i]); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes the first static Kill overload, in reflection order, whose first parameter is
        /// exactly object. An overload typed to a more specific target is never chosen.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved) { return; }
            _resolved = true;
            Type dotween = AccessTools.TypeByName("DG.Tweening.DOTween");
            if (dotween == null) { return; }
            foreach (MethodInfo m in dotween.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (m.Name != "Kill") { continue; }
                ParameterInfo[] parameters = m.GetParameters();
                if (parameters.Length >= 1 && parameters[0].ParameterType == typeof(object))
                {
                    _kill = m;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds an argument array shaped for the chosen overload: the target first, false for
        /// each bool, and null for anything else. An overload needing a value type other than bool
        /// fails when invoked, and the failure is dropped.
        /// </summary>
        private static void Kill(object target)
        {
            if (_kill == null || target == null) { return; }
            try
            {
                ParameterInfo[] parameters = _kill.GetParameters();
                object[] args = new object[parameters.Length];
                args[0] = target;
                for (int i = 1; i < parameters.Length; i++)
                {
                    args[i] = parameters[i].ParameterType == typeof(bool) ? (object)false : null;
                }
                _kill.Invoke(null, args);
            }
            catch { }
        }
    }

    // ---------------------------------------------------------------
    // Handholds: effect hook. When the binding is active, each new
    // CL_Handhold is switched to the breakable variant and changed
    // yellow. Reflection throughout; failures are swallowed.
    // ---------------------------------------------------------------
    internal static class UnstablePatch
    {
        /// <summary>
        /// Only the first retuned handhold writes the info line.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// A postfix runs after Initialize, so the values set here override whatever Initialize
        /// assigned. Nothing is patched if the method cannot be found by name.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo init = AccessTools.Method("CL_Handhold:Initialize");
                if (init == null) { WKLog.Warn("Unstable: CL_Handhold.Initialize not found."); return; }
                MethodInfo after = typeof(UnstablePatch).GetMethod("AfterInitialize",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(init, postfix: new HarmonyMethod(after));
                WKLog.Info("Unstable: patched CL_Handhold.Initialize.");
            }
            catch (Exception ex) { WKLog.Warn("Unstable patch failed: " + ex.Message); }
        }

        /// <summary>
        /// The color enum is set before ApplyYellowMaterial because the shared-material lookup
        /// reads that same field. The helpers skip silently any field that is missing or has a
        /// different type.
        /// </summary>
        private static void AfterInitialize(object __instance)
        {
            try
            {
                if (!BindingState.IsActive("evrovia_unstable") || __instance == null) { return; }
                Type t = __instance.GetType();
                FieldInfo colorField = t.GetField("handholdColorType", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (colorField != null && colorField.FieldType.IsEnum)
                {
                    // ColorType.Yellow = 1.
                    colorField.SetValue(__instance, Enum.ToObject(colorField.FieldType, 1));
                }
                SetBool(__instance, t, "secure", false);
                // Climbing tuning: drag, strain and velocity up.
                Multiply(__instance, t, "dragMult", 1.4f);
                Multiply(__instance, t, "strainRate", 1.4f);
                Multiply(__instance, t, "velocityMult", 1.2f);
                ApplyYellowMaterial(__instance, t);
                // Adds the breakable component only if one is not already present, so repeated
                // calls do not stack components.
                AddBreakable(__instance, t);
                if (!_logged) { _logged = true; WKLog.Info("Unstable: handholds switched to the breakable variant."); }
            }
            catch (Exception ex) { WKLog.Warn("Unstable apply failed: " + ex.Message); }
        }

        // Vanilla breakable variant. Tuned to break only after a
        // sustained 6 s hold.
        private static void AddBreakable(object handhold, Type handholdType)
        {
            // Fields are set after AddComponent. Unity runs Awake inside AddComponent on an active
            // object, so any setup there sees the component's defaults, not these values.
            try
            {
                Component comp = handhold as Component;
                if (comp == null) { return; }
                Type breakableType = AccessTools.TypeByName("CL_Handhold_Breakable");
                if (breakableType == null) { WKLog.Warn("Unstable: CL_Handhold_Breakable not found."); return; }
                if (comp.GetComponent(breakableType) != null) { return; }
                Component breakable = comp.gameObject.AddComponent(breakableType);
                if (breakable == null) { return; }
                SetFloat(breakable, breakableType, "maxHoldTime", 6f);
                SetBool(breakable, breakableType, "useTotalHoldTime", true);
                SetBool(breakable, breakableType, "drainTotalHoldTime", true);
                SetFloat(breakable, breakableType, "slipSpeed", 1.2f);
                SetFloat(breakable, breakableType, "handShakeHoldTime", 2f);
                // Shake cues before the break.
                SetFloat(breakable, breakableType, "handShakeAmount", 0.05f);
                SetFloat(breakable, breakableType, "holdShakeAmount", 0.03f);
                SetFloat(breakable, breakableType, "holdShakeRate", 1f);
                SetBool(breakable, breakableType, "hideOnBreak", true);
            }
            catch (Exception ex) { WKLog.Warn("Unstable breakable failed: " + ex.Message); }
        }

        /// <summary>
        /// Writes only when the field exists and is exactly float. Anything else is skipped without
        /// a log.
        /// </summary>
        private static void SetFloat(object target, Type type, string name, float value)
        {
            FieldInfo f = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null && f.FieldType == typeof(float)) { f.SetValue(target, value); }
        }

        // Shared material for the handhold's color type, as a natively
        // spawned handhold uses.
        private static void ApplyYellowMaterial(object handhold, Type type)
        {
            // Passes the renderer's current shared material and the handhold's color enum to
            // FXManager.GetSharedHandholdMaterial. It returns early if the renderer, the color
            // field or that method cannot be resolved, and a null result leaves the material
            // unchanged.
            try
            {
                FieldInfo rendererField = type.GetField("handholdRenderer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                FieldInfo colorField = type.GetField("handholdColorType", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                Renderer renderer = rendererField == null ? null : rendererField.GetValue(handhold) as Renderer;
                if (renderer == null || colorField == null) { return; }
                Type fxType = AccessTools.TypeByName("FXManager");
                MethodInfo getter = fxType == null ? null : fxType.GetMethod("GetSharedHandholdMaterial",
                    BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (getter == null) { return; }
                object material = getter.Invoke(null, new object[] { renderer.sharedMaterial, colorField.GetValue(handhold) });
                if (material != null) { renderer.material = material as Material; }
            }
            catch { }
        }

        /// <summary>
        /// Writes only when the field exists and is exactly bool. Anything else is skipped without
        /// a log.
        /// </summary>
        private static void SetBool(object target, Type type, string name, bool value)
        {
            FieldInfo f = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null && f.FieldType == typeof(bool)) { f.SetValue(target, value); }
        }

        /// <summary>
        /// Reads the current float and stores it times factor. A missing field, or one of another
        /// type, leaves the target unchanged.
        /// </summary>
        private static void Multiply(object target, Type type, string name, float factor)
        {
            FieldInfo f = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null && f.FieldType == typeof(float)) { f.SetValue(target, (float)f.GetValue(target) * factor); }
        }
    }

    // ---------------------------------------------------------------
    // Catalogue access. Vanilla trinket/perk/item definitions come
    // from the combined asset database of CL_AssetManager. The
    // database is resolved once; its lists are read on each call.
    // Failures are logged and swallowed.
    // ---------------------------------------------------------------
    internal static class VanillaAssets
    {
        /// <summary>
        /// Perk ids already granted, so a perk shared by several trinkets is added once until
        /// ResetGrants clears the set. Perks without an id are not tracked and are granted every
        /// time.
        /// </summary>
        private static readonly HashSet<string> GrantedPerks = new HashSet<string>();

        /// <summary>
        /// The database and its field handles are cached together. Once _database is non-null,
        /// Resolve returns true at once and never fetches the database again.
        /// </summary>
        private static object _database;
        private static Type _databaseType;
        private static FieldInfo _trinketsField;
        private static FieldInfo _perksField;
        private static FieldInfo _itemsField;

        internal static void ResetGrants()
        {
            GrantedPerks.Clear();
        }

        private static object ReadField(object target, string name)
        {
            FieldInfo f = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return f == null ? null : f.GetValue(target);
        }

        /// <summary>
        /// Every failure returns false without caching, so the next call retries the whole lookup.
        /// On success, the three list fields are cached and their counts are logged.
        /// </summary>
        internal static bool Resolve()
        {
            if (_database != null) { return true; }
            try
            {
                Type managerType = AccessTools.TypeByName("CL_AssetManager");
                if (managerType == null) { return false; }
                MethodInfo getter = managerType.GetMethod("GetFullCombinedAssetDatabase",
                    BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                _databaseType = AccessTools.TypeByName("WKAssetDatabase");
                if (getter == null || _databaseType == null) { WKLog.Warn("VanillaAssets: database accessor missing."); return false; }
                _database = getter.Invoke(null, null);
                if (_database == null) { return false; }
                _trinketsField = Field("trinketAssets");
                _perksField = Field("perkAssets");
                _itemsField = Field("itemPrefabs");
                // Count returns 0 for a field that was not found or a value that is not an IList,
                // so a missing field shows up here as 0.
                WKLog.Info("VanillaAssets: trinkets=" + Count(_trinketsField) + " perks=" + Count(_perksField) + " items=" + Count(_itemsField));
                return true;
            }
            catch (Exception ex)
            {
                WKLog.Warn("VanillaAssets failed: " + ex.Message);
                return false;
            }
        }

        private static FieldInfo Field(string name)
        {
            return _databaseType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        private static int Count(FieldInfo field)
        {
            IList list = field == null ? null : field.GetValue(_database) as IList;
            return list == null ? 0 : list.Count;
        }

        internal static IList Trinkets()
        {
            if (!Resolve()) { return null; }
            return _trinketsField.GetValue(_database) as IList;
        }

        internal static IList Perks()
        {
            if (!Resolve()) { return null; }
            return _perksField.GetValue(_database) as IList;
        }

        internal static IList Items()
        {
            if (!Resolve()) { return null; }
            return _itemsField.GetValue(_database) as IList;
        }

        /// <summary>
        /// The levels, denizens and entities fields are looked up on every call instead of being
        /// cached, and a missing field returns null.
        /// </summary>
        internal static IList Levels()
        {
            if (!Resolve()) { return null; }
            FieldInfo f = _databaseType.GetField("levelAssets", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return f == null ? null : f.GetValue(_database) as IList;
        }

        internal static IList Denizens()
        {
            if (!Resolve()) { return null; }
            FieldInfo f = _databaseType.GetField("denizenPrefabs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return f == null ? null : f.GetValue(_database) as IList;
        }

        internal static IList Entities()
        {
            if (!Resolve()) { return null; }
            FieldInfo f = _databaseType.GetField("entityPrefabs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return f == null ? null : f.GetValue(_database) as IList;
        }

        /// <summary>
        /// Accepts a GameObject or any Component on one, using Unity's null check. Any other entry
        /// type gives null.
        /// </summary>
        internal static GameObject AsGameObject(object entry)
        {
            if (entry == null) { return null; }
            GameObject go = entry as GameObject;
            if (go != null) { return go; }
            Component comp = entry as Component;
            if (comp != null) { return comp.gameObject; }
            return null;
        }

        /// <summary>
        /// Returns the first entry, in list order, whose lowercased name contains keyword. The
        /// keyword itself is not lowercased, so "Lantern" can never match; callers must pass
        /// lowercase.
        /// </summary>
        internal static GameObject FindPrefab(IList list, string keyword)
        {
            if (list == null) { return null; }
            for (int i = 0; i < list.Count; i++)
            {
                GameObject go = AsGameObject(list[i]);
                if (go == null) { continue; }
                string name = go.name.ToLowerInvariant();
                if (name.Contains(keyword)) { return go; }
            }
            return null;
        }

        /// <summary>
        /// Grants perks, then items, then pouches. perksToGrant and itemsToGrant are read with the
        /// default public lookup, while pouchesToGrant also accepts non-public fields. One
        /// exception stops all later grants: a failing perk means no items or pouches are granted.
        /// </summary>
        internal static void GrantTrinketContent(ENT_Player player, object trinket)
        {
            try
            {
                if (trinket == null) { return; }
                Type t = trinket.GetType();

                IList perks = null;
                FieldInfo perksField = t.GetField("perksToGrant");
                if (perksField != null) { perks = perksField.GetValue(trinket) as IList; }
                if (perks != null)
                {
                    // Fills each AddPerk parameter by type: the perk if the type accepts it, 1 for
                    // int, true for bool, and null otherwise. For AddPerk(Perk, int) the call
                    // becomes (perk, 1).
                    MethodInfo addPerk = FindAddPerk();
                    for (int i = 0; i < perks.Count && addPerk != null; i++)
                    {
                        object perk = perks[i];
                        if (perk == null) { continue; }
                        string perkId = ReadField(perk, "id") as string;
                        // A perk whose id is already in GrantedPerks is skipped. Add returns false
                        // for a duplicate, and that one call both tests and records the id.
                        if (!string.IsNullOrEmpty(perkId) && !GrantedPerks.Add(perkId)) { continue; }
                        ParameterInfo[] parameters = addPerk.GetParameters();
                        object[] args = new object[parameters.Length];
                        for (int p = 0; p < args.Length; p++)
                        {
                            Type paramType = parameters[p].ParameterType;
                            if (paramType.IsInstanceOfType(perk)) { args[p] = perk; }
                            else if (paramType == typeof(int)) { args[p] = 1; }
                            else if (paramType == typeof(bool)) { args[p] = true; }
                        }
                        addPerk.Invoke(player, args);
                    }
                }

                IList items = null;
                FieldInfo itemsField = t.GetField("itemsToGrant");
                if (itemsField != null) { items = itemsField.GetValue(trinket) as IList; }
                if (items != null)
                {
                    // Each item's itemData goes to AddItemToInventoryCenter. Items without
                    // itemData are skipped, and if the method is not found no item is added.
                    Inventory inventory = ENT_Player.GetInventory();
                    if (inventory != null)
                    {
                        MethodInfo addItem = inventory.GetType().GetMethod("AddItemToInventoryCenter",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        for (int i = 0; i < items.Count; i++)
                        {
                            object item = items[i];
                            if (item == null) { continue; }
                            FieldInfo dataField = item.GetType().GetField("itemData", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                            object itemData = dataField == null ? null : dataField.GetValue(item);
                            if (itemData != null && addItem != null) { addItem.Invoke(inventory, new object[] { itemData }); }
                        }
                    }
                }

                object pouches = ReadField(trinket, "pouchesToGrant");
                // The value must be a boxed int above zero. A count of 2 calls AddExtraPouch
                // twice.
                if (pouches is int && (int)pouches > 0)
                {
                    Inventory inventory = ENT_Player.GetInventory();
                    if (inventory != null)
                    {
                        for (int i = 0; i < (int)pouches; i++) { inventory.AddExtraPouch(); }
                    }
                }
            }
            catch (Exception ex) { WKLog.Warn("VanillaAssets grant failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns the first AddPerk that has at least one parameter. GetMethods returns methods in
        /// no set order, so with several such overloads the one chosen is not fixed.
        /// </summary>
        private static MethodInfo FindAddPerk()
        {
            MethodInfo[] methods = typeof(ENT_Player).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name == "AddPerk" && methods[i].GetParameters().Length > 0) { return methods[i]; }
            }
            return null;
        }
    }
}
