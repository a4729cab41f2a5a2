/*
 * Spawns and controls three Denizen forms for active bindings, reaching the game's types, fields
 * and methods by name through reflection. EnsureMass, EnsureFace and EnsureHunter are throttled on
 * unscaled time. Each skips when its form already exists or was spawned this run, otherwise
 * resolves a prefab through FindDenizenPrefab (the Hunter also through the Hunted perk),
 * instantiates it and registers it with ModSpawnRegistry. The Face and Hunter start 15 m below the
 * player and are handed to MassEmergence, and ResetRun clears the per-run flags. Level reads
 * through WorldLoader keep the Mass out of safe areas, ClampDistance pulls Masses back within the
 * tightest binding limit, and ActivateFace, ActivateHunter and SetPaused switch spawned forms on
 * and off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaVio
{
    // The bindings put the Mass, the Face and the Hunter back into runs. The Mass has a
    // prefab in the denizen database; the Face and the Hunter are looked up by name among
    // the loaded prefabs, and the Hunter also through the Hunted perk's entity.
    internal static class MassForms
    {
        // Distance below the player at which a form arrives, so it rises into view instead
        // of appearing in front of the player.
        const float SpawnBelow = 15f;
        /// <summary>
        /// Throttle for EnsureFace and EnsureHunter: once a check runs, later calls return at once
        /// until this many unscaled seconds pass, so a check at t=3 blocks the next one until t=13.
        /// EnsureMass uses its own five-second interval.
        /// </summary>
        const float EnsureEverySeconds = 10f;

        /// <summary>
        /// Null until Resolve runs; afterwards it holds whichever of TypeNames were found, possibly
        /// none, and nothing in this class rebuilds it.
        /// </summary>
        static Type[] _types;

        // The scene's denizen sets: only these objects can be a Mass.
        internal static void Resolve()
        {
            // Resolution is one-shot: an empty array still counts as resolved, so a type that
            // loads later is not picked up here.
            if (_types != null)
                return;
            var found = new List<Type>();
            for (int i = 0; i < TypeNames.Length; i++)
            {
                // AccessTools.TypeByName searches the loaded assemblies; a name it cannot find is
                // dropped, so _types holds no null entries.
                Type type = AccessTools.TypeByName(TypeNames[i]);
                if (type != null)
                    found.Add(type);
            }
            _types = found.ToArray();
            WKLog.Info("MassForms: resolved " + _types.Length + " mass type(s).");
        }

        /// <summary>
        /// The last result of Instances, reused until _massCacheUntil. Callers receive this same
        /// list object, so modifying the returned list alters the cache.
        /// </summary>
        static List<Component> _massCache;
        static float _massCacheUntil;

        // The Masses in loaded scenes, cached for five seconds.
        internal static List<Component> Instances()
        {
            // Time.unscaledTime keeps the cache expiring while the game is paused or time-scaled.
            // A Mass destroyed inside the window can stay listed for up to five seconds, which is
            // why callers null-check entries.
            if (_massCache != null && Time.unscaledTime < _massCacheUntil)
                return _massCache;

            // Resolve runs first so _types is set before the loop reads it.
            Resolve();
            var result = new List<Component>();
            for (int t = 0; t < _types.Length; t++)
            {
                // Only a type whose simple name is DEN_DeathFloor is scanned here; Face and Hunter
                // instances are gathered through InstancesOf.
                if (_types[t] == null || _types[t].Name != "DEN_DeathFloor")
                    continue;
                // FindObjectsOfTypeAll also returns prefabs and inactive objects; the
                // scene.IsValid check below keeps only objects living in a loaded scene, so prefab
                // assets never enter the list.
                UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(_types[t]);
                for (int i = 0; i < found.Length; i++)
                {
                    Component component = found[i] as Component;
                    if (component == null) continue;
                    if (component.gameObject.scene.IsValid()) result.Add(component);
                }
            }
            _massCache = result;
            _massCacheUntil = Time.unscaledTime + 5f;
            return result;
        }

        // Same shape as Instances() but typed by name, so any of the three Denizen
        // components (DEN_DeathFloor, DEN_Face, DEN_Hunter) cache through one map.
        static readonly Dictionary<string, List<Component>> InstanceCache =
            new Dictionary<string, List<Component>>();
        /// <summary>
        /// One expiry shared by every key. When it passes, the whole map is cleared at once, so a
        /// type first queried four seconds into a window is re-read after one more second.
        /// </summary>
        static float _nextInstanceCache;

        internal static List<Component> InstancesOf(string typeName)
        {
            Resolve();
            // Expiry is checked at the start of a lookup rather than on a timer, so stale lists
            // stay in the map while nothing calls in.
            if (Time.unscaledTime >= _nextInstanceCache)
            {
                _nextInstanceCache = Time.unscaledTime + 5f;
                InstanceCache.Clear();
            }
            List<Component> list;
            if (InstanceCache.TryGetValue(typeName, out list))
                return list;

            // An unknown type name is cached as an empty list too, so a missing type costs one
            // reflection lookup per five-second window.
            Type type = AccessTools.TypeByName(typeName);
            list = new List<Component>();
            if (type == null)
            {
                InstanceCache[typeName] = list;
                return list;
            }
            // Same filter as Instances: inactive objects in a loaded scene are included, prefab
            // assets outside any scene are not.
            UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(type);
            for (int i = 0; i < found.Length; i++)
            {
                Component component = found[i] as Component;
                if (component != null && component.gameObject.scene.IsValid())
                    list.Add(component);
            }
            InstanceCache[typeName] = list;
            return list;
        }

        // The Hunt's own entity, read from its PerkModule_Hunted.
        static GameObject _huntedPrefab;
        /// <summary>
        /// Set before the search starts, so the lookup runs once: a failure or a null result is
        /// remembered as null, and no code here clears this flag, ResetRun included.
        /// </summary>
        static bool _huntedResolved;

        internal static GameObject HuntedEntityPrefab()
        {
            if (_huntedResolved)
                return _huntedPrefab;

            _huntedResolved = true;
            try
            {
                // First pass: PerkModule_Hunted objects already loaded, checked one by one until a
                // huntEntity is found.
                Type moduleType = AccessTools.TypeByName("PerkModule_Hunted");
                if (moduleType == null)
                    return null;

                UnityEngine.Object[] containers =
                    Resources.FindObjectsOfTypeAll(moduleType);
                for (int index = 0; index < containers.Length; index++)
                {
                    GameObject prefab = ReadHuntEntity(containers[index], moduleType);
                    if (prefab != null)
                        return RememberHunted(prefab);
                }

                // Second pass: the perk list from VanillaAssets. Each perk's module list is read
                // from a field named perkModules or, failing that, modules; only modules of
                // exactly moduleType count, not subclasses.
                System.Collections.IList perks = VanillaAssets.Perks();
                for (int i = 0; perks != null && i < perks.Count; i++)
                {
                    object perk = perks[i];
                    if (perk == null) continue;
                    FieldInfo moduleList = perk.GetType().GetField(
                        "perkModules", BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.Instance);
                    if (moduleList == null)
                        moduleList = perk.GetType().GetField(
                            "modules", BindingFlags.Public | BindingFlags.NonPublic
                                | BindingFlags.Instance);
                    // A list field that is missing, null or not an IList leaves modules null, and
                    // the inner loop simply skips that perk.
                    System.Collections.IList modules = moduleList == null
                        ? null : moduleList.GetValue(perk) as System.Collections.IList;
                    for (int m = 0; modules != null && m < modules.Count; m++)
                    {
                        object candidate = modules[m];
                        if (candidate != null && candidate.GetType() == moduleType)
                        {
                            GameObject prefab = ReadHuntEntity(candidate, moduleType);
                            if (prefab != null) return RememberHunted(prefab);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WKLog.Warn("MassForms: Hunted entity lookup failed: " + exception.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the GameObject of the module's huntEntity field. The field's value must be a
        /// Component, so a GameObject stored there reads as null; any reflection error also yields
        /// null, and the caller moves on to the next candidate.
        /// </summary>
        static GameObject ReadHuntEntity(object module, Type moduleType)
        {
            try
            {
                FieldInfo field = moduleType.GetField(
                    "huntEntity", BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance);
                object raw = field == null ? null : field.GetValue(module);
                Component component = raw as Component;
                return component == null ? null : component.gameObject;
            }
            catch { return null; }
        }

        /// <summary>
        /// Stores the prefab for every later HuntedEntityPrefab call and logs where it came from;
        /// it runs on the first success only, since the lookup never repeats.
        /// </summary>
        static GameObject RememberHunted(GameObject prefab)
        {
            _huntedPrefab = prefab;
            WKLog.Info("MassForms: Hunted entity prefab = " + prefab.name
                + " (from PerkModule_Hunted.huntEntity).");
            return prefab;
        }

        /// <summary>
        /// Zeroing the timer skips the ten-second wait; the per-run flag and the existing-Face
        /// check inside EnsureFace still apply.
        /// </summary>
        internal static void EnsureFaceNow(ENT_Player player)
        {
            _nextFace = 0f;
            EnsureFace(player);
        }

        /// <summary>
        /// Same as EnsureFaceNow, for the Hunter and its own timer.
        /// </summary>
        internal static void EnsureHunterNow(ENT_Player player)
        {
            _nextHunter = 0f;
            EnsureHunter(player);
        }

        static float _nextFace;
        static float _nextHunter;
        /// <summary>
        /// Per-run spawn flags cleared by ResetRun. Each stops its Ensure method from spawning a
        /// second form in the same run, even after the first one is gone.
        /// </summary>
        static bool _massSpawnedThisRun;
        static bool _faceSpawnedThisRun;
        static bool _hunterSpawnedThisRun;
        /// <summary>
        /// Limits the missing-Mass warning to one line; ResetRun leaves it set, so it appears once
        /// while this class stays loaded.
        /// </summary>
        static bool _loggedNoPrefab;

        /// <summary>
        /// The Denizen component of the most recent spawn, or null when the spawned object lacks
        /// that component on its root; ResetRun clears both.
        /// </summary>
        internal static Component LastFace;
        internal static Component LastHunter;

        // One Face per run, checked every ten seconds; it arrives below the player and
        // rises through MassEmergence.
        internal static void EnsureFace(ENT_Player player)
        {
            if (player == null || Time.unscaledTime < _nextFace)
                return;
            // The timer advances before the checks below, so an attempt that ends early (no
            // prefab, Face already present) also waits the full ten seconds.
            _nextFace = Time.unscaledTime + EnsureEverySeconds;
            // A DEN_Face already in a loaded scene satisfies the binding; InstancesOf may be up to
            // five seconds stale, so a Face that has just died can delay a respawn.
            if (_faceSpawnedThisRun || InstancesOf("DEN_Face").Count > 0)
                return;

            GameObject prefab = FindDenizenPrefab("face");
            if (prefab == null)
            {
                WKLog.Warn("MassForms: no face prefab in the denizen database.");
                return;
            }

            // Example: a player at y=40 gives a spawn at y=25, directly below; no ground or
            // collision check is made.
            Vector3 position = player.transform.position + Vector3.down * SpawnBelow;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            WKLog.Info("MassForms: spawned " + prefab.name + " at y=" + position.y.ToString("0.0")
                + " (player y=" + player.transform.position.y.ToString("0.0")
                + ", 15m below) for Face To Face.");
            // The run flag is set only after a non-null spawn, so a null result leaves the next
            // ten-second check free to try again.
            if (spawned == null)
            {
                WKLog.Warn("MassForms: face instantiate returned null.");
                return;
            }
            // MassEmergence is passed true here and false for the Hunter; this is the only
            // difference between the two hand-offs.
            MassEmergence.Begin(spawned, player, true);
            LastFace = spawned.GetComponent("DEN_Face");
            _faceSpawnedThisRun = true;
            ModSpawnRegistry.Register(spawned);
        }

        // The Hunter follows the Face's pattern; without a named prefab it falls back to
        // the Hunted perk's entity.
        internal static void EnsureHunter(ENT_Player player)
        {
            if (player == null || Time.unscaledTime < _nextHunter)
                return;
            _nextHunter = Time.unscaledTime + EnsureEverySeconds;
            // As with the Face, an existing DEN_Hunter in any loaded scene counts, and so does a
            // Hunter spawned earlier in this run.
            if (_hunterSpawnedThisRun || InstancesOf("DEN_Hunter").Count > 0)
                return;

            // Lookup order: a denizen prefab whose lowered name contains "hunter", then the Hunted
            // perk's entity, which is resolved once and then reused.
            GameObject prefab = FindDenizenPrefab("hunter");
            if (prefab == null)
                prefab = HuntedEntityPrefab();
            if (prefab == null)
            {
                WKLog.Warn("MassForms: no hunter prefab in the denizen database.");
                return;
            }

            Vector3 position = player.transform.position + Vector3.down * SpawnBelow;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            WKLog.Info("MassForms: spawned " + prefab.name + " at y=" + position.y.ToString("0.0")
                + " (player y=" + player.transform.position.y.ToString("0.0")
                + ", 15m below) for Trinity.");
            if (spawned == null)
            {
                WKLog.Warn("MassForms: hunter instantiate returned null.");
                return;
            }
            MassEmergence.Begin(spawned, player, false);
            LastHunter = spawned.GetComponent("DEN_Hunter");
            _hunterSpawnedThisRun = true;
            ModSpawnRegistry.Register(spawned);
        }

        // A free spot at the given distance, trying the player's facing first and then
        // wider angles; the player's own ground when none is free.
        static Vector3 FindSpawnPosition(ENT_Player player, float distance)
        {
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            forward.Normalize();

            float[] angles = { 0f, 25f, -25f, 50f, -50f, 90f, -90f, 180f };
            for (int i = 0; i < angles.Length; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(angles[i], Vector3.up) * forward;
                Vector3 candidate = origin + direction * distance;
                Vector3 ground = candidate;
                RaycastHit hit;
                if (Physics.Raycast(candidate + Vector3.up * 12f, Vector3.down, out hit, 30f, ~0,
                        QueryTriggerInteraction.Ignore))
                    ground = hit.point + Vector3.up * 0.2f;
                if (!Physics.CheckCapsule(ground + Vector3.up * 0.6f, ground + Vector3.up * 1.7f,
                        0.45f, ~0, QueryTriggerInteraction.Ignore))
                    return ground;
            }

            Vector3 fallback = origin;
            RaycastHit below;
            if (Physics.Raycast(origin + Vector3.up * 2f, Vector3.down, out below, 20f, ~0,
                    QueryTriggerInteraction.Ignore))
                fallback = below.point + Vector3.up * 0.2f;
            return fallback;
        }

        // A spawned prefab is still switched off; activating the Face targets the player
        // and starts its hunt, falling back to the stalk.
        internal static void ActivateFace(GameObject go, ENT_Player player)
        {
            // FindForm matches by simple type name on the object or its children, inactive ones
            // included, because the spawned prefab may still be switched off.
            Component face = FindForm(go, "DEN_Face");
            if (face == null)
            {
                WKLog.Warn("MassForms: spawned object has no DEN_Face component.");
                return;
            }
            // Fields are set by name; a field that is missing or of another type is skipped
            // silently, so a renamed game field leaves the Face partly set up without any error.
            SetBool(face, "active", true);
            SetBool(face, "isPrimary", true);
            CallWithTransform(face, "SetTarget", player.transform);
            ApplySpeed(face, 3f);
            // The check keeps repeated activations of the same object from stacking a second
            // FaceSpeedLock.
            if (go.GetComponent<FaceSpeedLock>() == null)
                go.AddComponent<FaceSpeedLock>();
            // StartStalk is tried only when no parameterless StartHunt exists or it throws, since
            // InvokeNoArgs returns false in both cases.
            if (!InvokeNoArgs(face, "StartHunt"))
                InvokeNoArgs(face, "StartStalk");
            WKLog.Info("MassForms: activated Face (active=true, hunt).");
        }

        internal static void ActivateHunter(GameObject go, ENT_Player player)
        {
            Component hunter = FindForm(go, "DEN_Hunter");
            if (hunter == null)
            {
                WKLog.Warn("MassForms: spawned object has no DEN_Hunter component.");
                return;
            }
            SetBool(hunter, "active", true);
            // The Hunter gets its target by a direct field write, while the Face goes through its
            // SetTarget method.
            SetTransformField(hunter, "target", player.transform);
            ApplySpeed(hunter, 3f);
            // Only the root Rigidbody is woken, if there is one, so a sleeping body starts
            // simulating again under the new speed.
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null)
                body.WakeUp();
            WKLog.Info("MassForms: activated Hunter (active=true).");
        }

        /// <summary>
        /// Returns the first MonoBehaviour on go or its children, inactive included, whose simple
        /// type name matches; null when none does or the search throws.
        /// </summary>
        static Component FindForm(GameObject go, string typeName)
        {
            try
            {
                MonoBehaviour[] parts = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i] != null && parts[i].GetType().Name == typeName)
                        return parts[i];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Walks up the base types because GetField with these flags does not return private fields
        /// declared on a base class; the most-derived match wins.
        /// </summary>
        static FieldInfo FindField(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Dispatches on the simple type name. A DEN_Hunter gets the speed in startSpeed, curSpeed
        /// and lurchSpeed with both multipliers at 1. A DEN_Face gets it as aggression, with
        /// aggressionRandom zeroed, its multipliers at 1 and headDistance at 10. Other types are
        /// untouched, so ApplySpeed(hunter, 3f) sets those three speeds to 3.
        /// </summary>
        internal static void ApplySpeed(Component form, float speed)
        {
            if (form == null)
                return;

            string typeName = form.GetType().Name;
            if (typeName == "DEN_Hunter")
            {
                SetFloat(form, "startSpeed", speed);
                SetFloat(form, "curSpeed", speed);
                SetFloat(form, "lurchSpeed", speed);
                SetFloat(form, "speedMult", 1f);
                SetFloat(form, "curSpeedMult", 1f);
                return;
            }
            if (typeName == "DEN_Face")
            {
                SetFloat(form, "aggression", speed);
                SetFloat(form, "aggressionRandom", 0f);
                SetFloat(form, "baseVelocityMult", 1f);
                SetFloat(form, "commandSpeedMult", 1f);
                SetFloat(form, "updateSpeedMult", 1f);
                SetFloat(form, "headDistance", 10f);
                SetFloat(form, "rubberbandMult", 1f);
            }
        }

        /// <summary>
        /// Writes only when the field's declared type is exactly float; a double or int field of
        /// that name is ignored, and any exception is swallowed.
        /// </summary>
        static void SetFloat(object target, string name, float value)
        {
            try
            {
                FieldInfo field = FindField(target.GetType(), name);
                if (field != null && field.FieldType == typeof(float))
                    field.SetValue(target, value);
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as SetFloat, for bool fields.
        /// </summary>
        static void SetBool(object target, string name, bool value)
        {
            try
            {
                FieldInfo field = FindField(target.GetType(), name);
                if (field != null && field.FieldType == typeof(bool))
                    field.SetValue(target, value);
            }
            catch { }
        }

        /// <summary>
        /// Same pattern, for fields declared exactly as Transform; a field typed as a subclass or
        /// as GameObject is not written.
        /// </summary>
        static void SetTransformField(object target, string name, Transform value)
        {
            try
            {
                FieldInfo field = FindField(target.GetType(), name);
                if (field != null && field.FieldType == typeof(Transform))
                    field.SetValue(target, value);
            }
            catch { }
        }

        /// <summary>
        /// Looks for an instance method taking a single Transform; a missing method or an exception
        /// thrown inside it is ignored.
        /// </summary>
        static void CallWithTransform(object target, string name, Transform value)
        {
            try
            {
                MethodInfo method = target.GetType().GetMethod(name, BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new Type[] { typeof(Transform) }, null);
                if (method != null)
                    method.Invoke(target, new object[] { value });
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the method was found and ran without throwing; ActivateFace
        /// relies on this for its StartHunt to StartStalk fallback.
        /// </summary>
        static bool InvokeNoArgs(object target, string name)
        {
            try
            {
                MethodInfo method = target.GetType().GetMethod(name, BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, null);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Clears the per-run flags and last-spawn references so the next run may spawn each form
        /// again; the throttle timers, the caches and the Hunted prefab are kept.
        /// </summary>
        internal static void ResetRun()
        {
            _massSpawnedThisRun = false;
            _faceSpawnedThisRun = false;
            _hunterSpawnedThisRun = false;
            LastFace = null;
            LastHunter = null;
        }

        /// <summary>
        /// Throttle for EnsureMass, set to five seconds after each check that passes the gates
        /// below.
        /// </summary>
        static float _nextEnsure;

        // One Mass per run, outside safe areas, 18 m ahead of the player when none is in
        // the scene.
        internal static void EnsureMass(ENT_Player player)
        {
            // The timer advances only after these gates pass, so while the player is in a safe
            // area every call reads the level again through reflection.
            if (player == null || Time.unscaledTime < _nextEnsure || InSafeArea()
                || _massSpawnedThisRun)
                return;
            _nextEnsure = Time.unscaledTime + 5f;
            // Any Mass already in a loaded scene, including one placed by the level itself, stops
            // a spawn.
            if (Instances().Count > 0)
                return;

            // Keywords are tried in order: "deathfloor", then "mass"; for either one
            // FindDenizenPrefab also falls back to loaded DEN_DeathFloor prefabs.
            GameObject prefab = FindDenizenPrefab("deathfloor");
            if (prefab == null)
                prefab = FindDenizenPrefab("mass");
            if (prefab == null)
            {
                if (!_loggedNoPrefab)
                {
                    _loggedNoPrefab = true;
                    WKLog.Warn("MassForms: no mass prefab in the denizen database or loaded assets; "
                        + "the Mass is a scene entity in this build (level="
                        + (CurrentLevelName() ?? "?") + ").");
                }
                return;
            }

            Vector3 forward = player.transform.forward;
            // Example: a player at the origin facing +Z spawns the Mass at (0, 2, 18). The forward
            // vector is used as it is, so its vertical part shifts the height as well.
            Vector3 position = player.transform.position + forward * 18f + Vector3.up * 2f;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            ModSpawnRegistry.Register(spawned);
            _massSpawnedThisRun = true;
            WKLog.Info("MassForms: spawned " + prefab.name + " 18m ahead (mass bindings active).");
        }

        // One resolver, used everywhere a form is needed. The denizen database first,
        // then loaded DEN_DeathFloor prefabs for the Mass, then any loaded prefab whose
        // name matches and which carries a Denizen. Every step is guarded.
        internal static GameObject FindDenizenPrefab(string keyword)
        {
            try
            {
                System.Collections.IList database = VanillaAssets.Denizens();
                // A null database, like an exception inside the database loop, falls through to
                // the loaded-asset steps below.
                for (int i = 0; database != null && i < database.Count; i++)
                {
                    GameObject gameObject = VanillaAssets.AsGameObject(database[i]);
                    if (gameObject == null) continue;
                    // Only the name is lowered, so `keyword` must be given in lower case to
                    // match.
                    string lower = gameObject.name.ToLowerInvariant();
                    if (lower.Contains(keyword))
                        return gameObject;
                }
            }
            catch { }

            // Loaded-asset fallbacks: only objects outside any scene, that is prefabs and other
            // assets, are accepted here.
            try
            {
                // A Mass is a DEN_DeathFloor; one outside any scene is a prefab.
                if (keyword.Contains("deathfloor") || keyword.Contains("mass"))
                {
                    Type deathFloor = AccessTools.TypeByName("DEN_DeathFloor");
                    if (deathFloor != null)
                    {
                        UnityEngine.Object[] floors =
                            Resources.FindObjectsOfTypeAll(deathFloor);
                        for (int i = 0; i < floors.Length; i++)
                        {
                            Component floor = floors[i] as Component;
                            if (floor == null) continue;
                            GameObject floorObject = floor.gameObject;
                            if (floorObject.scene.IsValid()) continue;
                            // Add returns false for a name already logged, compared without case,
                            // so repeated lookups log each prefab once.
                            if (LoggedResolutions.Add("comp:" + floorObject.name))
                                WKLog.Info("MassForms: mass resolved from loaded "
                                    + "component prefab " + floorObject.name + ".");
                            // The first DEN_DeathFloor prefab found is returned; which one that is
                            // depends on the order FindObjectsOfTypeAll returns.
                            return floorObject;
                        }
                    }
                }

                // Name scan over every loaded GameObject - one native call, then filter.
                UnityEngine.Object[] everything =
                    Resources.FindObjectsOfTypeAll(typeof(GameObject));
                for (int i = 0; i < everything.Length; i++)
                {
                    GameObject gameObject = everything[i] as GameObject;
                    if (gameObject == null) continue;
                    if (gameObject.scene.IsValid()) continue;
                    string lower = gameObject.name.ToLowerInvariant();
                    if (!lower.Contains(keyword)) continue;
                    // A name match is kept only when a Denizen component sits on the object or one
                    // of its children, inactive included.
                    if (gameObject.GetComponentInChildren(typeof(Denizen), true) == null)
                        continue;
                    if (LoggedResolutions.Add("prefab:" + gameObject.name))
                        WKLog.Info("MassForms: '" + keyword + "' resolved from loaded "
                            + "prefab " + gameObject.name + ".");
                    return gameObject;
                }
            }
            catch { }
            return null;
        }

        // The tightest distance any active binding allows; -1 when none applies.
        internal static float ActiveLimit()
        {
            // Starts at MaxValue so Mathf.Min keeps the smallest limit among the active bindings.
            // Example: face_to_face (30) and trinity (20) both active give 20; with none active
            // MaxValue remains and is returned as -1.
            float limit = float.MaxValue;
            if (BindingState.IsActive("evrovia_face_to_face")) limit = Mathf.Min(limit, 30f);
            if (BindingState.IsActive("evrovia_run_away")) limit = Mathf.Min(limit, 25f);
            if (BindingState.IsActive("evrovia_trinity")) limit = Mathf.Min(limit, 20f);
            return limit == float.MaxValue ? -1f : limit;
        }

        internal static void ClampDistance(ENT_Player player)
        {
            // A result of -1 means no binding is active, so nothing is moved.
            float limit = ActiveLimit();
            if (limit < 0f || player == null)
                return;

            List<Component> found = Instances();
            for (int i = 0; i < found.Count; i++)
            {
                Component mass = found[i];
                if (mass == null) continue;
                string typeName = mass.GetType().Name;

                // The Face and the Hunter stay where they are.
                if (typeName.Contains("Face") || typeName.Contains("Hunter"))
                    continue;

                Vector3 offset = mass.transform.position - player.transform.position;
                // Distance is measured on the horizontal plane only; a height difference does not
                // count toward the limit.
                offset.y = 0f;
                float distance = offset.magnitude;
                // A Mass within the limit is left alone, and one under 1 cm from the player is
                // skipped so the division below never uses a near-zero length.
                if (distance <= limit || distance < 0.01f)
                    continue;

                // Example: limit 20 and a Mass 50 m due east give a spot 20 m east of the player,
                // raised 2 m, then dropped to ground found within 20 m below plus 0.2 m; with no
                // hit it stays 2 m up.
                Vector3 target = player.transform.position + (offset / distance) * limit;
                target.y += 2f;
                RaycastHit hit;
                if (Physics.Raycast(target, Vector3.down, out hit, 20f, ~0,
                        QueryTriggerInteraction.Ignore))
                    target = hit.point + Vector3.up * 0.2f;

                // Writing transform.position teleports the Mass; this repeats on every call while
                // it stays beyond the limit.
                mass.transform.position = target;
                WKLog.Info("Mass " + typeName + " pulled back to " + limit
                    + "m (was " + distance.ToString("0") + "m).");
            }
        }

        // Pausing a form switches off its movement components and freezes its body.
        internal static void SetPaused(Component form, bool paused)
        {
            if (form == null)
                return;

            // Components are picked by type name: any with Movement, Navigation or Steering in it,
            // plus the DEN_Face and DEN_Hunter scripts themselves, inactive children included.
            MonoBehaviour[] parts = form.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == null)
                    continue;
                string typeName = parts[i].GetType().Name;
                if (typeName.Contains("Movement") || typeName.Contains("Navigation")
                    || typeName.Contains("Steering") || typeName == "DEN_Face"
                    || typeName == "DEN_Hunter")
                    parts[i].enabled = !paused;
            }

            // Only the Rigidbody on the form's own GameObject is handled. Velocities are zeroed
            // before it turns kinematic, and unpausing wakes it so it resumes at once.
            Rigidbody body = form.GetComponent<Rigidbody>();
            if (body != null)
            {
                if (paused)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = true;
                }
                else
                {
                    body.isKinematic = false;
                    body.WakeUp();
                }
            }
        }

        // The current level, read through WorldLoader.
        static object CurrentLevel()
        {
            // A missing type, instance or method, or any exception, returns null. Callers read
            // that differently: IsIntroLevel treats it as the intro, InSafeArea as not safe.
            try
            {
                Type worldLoader = AccessTools.TypeByName("WorldLoader");
                if (worldLoader == null)
                    return null;

                FieldInfo instanceField = worldLoader.GetField(
                    "instance", BindingFlags.Static | BindingFlags.Public
                        | BindingFlags.NonPublic);
                object loader = instanceField == null ? null : instanceField.GetValue(null);
                if (loader == null)
                    return null;

                MethodInfo getCurrentLevel = worldLoader.GetMethod(
                    "GetCurrentLevel", BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic);
                object current = getCurrentLevel == null ? null
                    : getCurrentLevel.Invoke(loader, null);
                if (current == null)
                    return null;

                // The current level may be a wrapper without the level's own fields;
                // unwrap it via GetLevel() when it does not look like the level itself.
                Type currentType = current.GetType();
                // These lookups use GetField's default, which finds public instance fields only.
                if (currentType.GetField("levelName") != null
                    || currentType.GetField("safeArea") != null)
                    return current;

                MethodInfo getLevel = currentType.GetMethod(
                    "GetLevel", BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic);
                object inner = getLevel == null ? null : getLevel.Invoke(current, null);
                // When GetLevel is missing or returns null, the wrapper itself is returned, so
                // callers may get an object whose level fields are absent.
                return inner ?? current;
            }
            catch { return null; }
        }

        /// <summary>
        /// Caches the level name for half a second because each read walks WorldLoader through
        /// reflection; a null name is cached too.
        /// </summary>
        static string _cachedLevelName;
        static float _cachedLevelUntil;

        internal static string CurrentLevelName()
        {
            if (Time.unscaledTime < _cachedLevelUntil)
                return _cachedLevelName;
            _cachedLevelUntil = Time.unscaledTime + 0.5f;
            _cachedLevelName = ReadCurrentLevelName();
            return _cachedLevelName;
        }

        // The intro is recognised by name. Unknown reads as intro, the safe side.
        internal static bool IsIntroLevel()
        {
            object level = CurrentLevel();
            if (level == null)
                return true;
            try
            {
                // The names are joined and tested together, so "intro" in any one of them, the
                // active scene's name included, makes this true.
                string names = ReadLevelNames(level);
                if (string.IsNullOrEmpty(names))
                    return true;
                return names.ToLowerInvariant().Contains("intro");
            }
            catch { return true; }
        }

        // Every name the level exposes - its levelName, saveName, the region, the
        // sub-region - and the active scene's name.
        static string ReadLevelNames(object level)
        {
            // Missing fields and empty values are skipped; the result begins with a space whenever
            // anything was appended and is empty otherwise.
            var text = new System.Text.StringBuilder();
            Type type = level.GetType();

            AppendName(text, type, level, "levelName");
            AppendName(text, type, level, "saveName");

            FieldInfo subField = type.GetField("subRegion", BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic);
            object sub = subField == null ? null : subField.GetValue(level);
            if (sub != null) AppendName(text, sub.GetType(), sub, "name");

            FieldInfo regionField = type.GetField("region", BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic);
            object region = regionField == null ? null : regionField.GetValue(level);
            if (region != null) AppendName(text, region.GetType(), region, "name");

            try
            {
                // The scene name has its own guard, so a failure here keeps the names already
                // gathered.
                string scene = SceneManager.GetActiveScene().name;
                if (!string.IsNullOrEmpty(scene)) text.Append(' ').Append(scene);
            }
            catch { }

            return text.ToString();
        }

        /// <summary>
        /// Appends a space and the value only when the field exists and holds a non-empty string; a
        /// field of another type reads as null through the as-cast.
        /// </summary>
        static void AppendName(System.Text.StringBuilder text, Type type, object instance,
            string fieldName)
        {
            FieldInfo field = type.GetField(fieldName, BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic);
            string value = field == null ? null : field.GetValue(instance) as string;
            if (!string.IsNullOrEmpty(value)) text.Append(' ').Append(value);
        }

        // The level's own safeArea flag first, then the level name.
        internal static bool InSafeArea()
        {
            // No readable level counts as not safe, so EnsureMass may still spawn when the level
            // cannot be read.
            object level = CurrentLevel();
            if (level == null)
                return false;
            try
            {
                Type type = level.GetType();
                // Only a public bool field that is true short-circuits; otherwise the decision
                // falls to the name keywords below.
                FieldInfo safeAreaField = type.GetField("safeArea");
                if (safeAreaField != null && safeAreaField.FieldType == typeof(bool)
                    && (bool)safeAreaField.GetValue(level))
                    return true;

                FieldInfo nameField = type.GetField("levelName");
                string name = nameField == null ? null
                    : nameField.GetValue(level) as string;
                if (string.IsNullOrEmpty(name))
                    return false;
                string lower = name.ToLowerInvariant();
                // Any one of these substrings in the lowered levelName marks the level as safe; a
                // missing or empty name has already returned false.
                return lower.Contains("habitation") || lower.Contains("interlude")
                    || lower.Contains("breakroom") || lower.Contains("safearea")
                    || lower.Contains("_safe") || lower.Contains("transition")
                    || lower.Contains("intro") || lower.Contains("entryway")
                    || lower.Contains("start") || lower.Contains("end")
                    || lower.Contains("s1") || lower.Contains("s2")
                    || lower.Contains("s3") || lower.Contains("s4");
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads only the public levelName field and feeds CurrentLevelName's half-second cache.
        /// </summary>
        static string ReadCurrentLevelName()
        {
            object level = CurrentLevel();
            if (level == null)
                return null;
            try
            {
                FieldInfo nameField = level.GetType().GetField("levelName");
                return nameField == null ? null
                    : nameField.GetValue(level) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// A case-insensitive check for "break" in the cached level name; false whenever the name
        /// is unknown.
        /// </summary>
        internal static bool InBreakroom()
        {
            string name = CurrentLevelName();
            return name != null && name.ToLowerInvariant().Contains("break");
        }

        /// <summary>
        /// The type names Resolve looks up; those that are found keep this order in _types.
        /// </summary>
        static readonly string[] TypeNames = { "DEN_DeathFloor", "DEN_Face", "DEN_Hunter" };

        // One log line per distinct resolution, not per lookup.
        static readonly HashSet<string> LoggedResolutions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
