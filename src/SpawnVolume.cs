/*
 * Places prefabs at random spots near an ENT_Player and returns the new object, or null when no
 * spot passes its checks. Every placement starts from TryCandidate, a random point in a flat disc
 * around the player that spans a tall vertical band. SpawnFree moves that point onto a surface
 * with TryGroundPoint and tests headroom and body volume with HasRoom and NearCount, while
 * SpawnOnSurface casts from it toward the player to find a wall. Each spot is checked against
 * ModSpawnRegistry for separation, and the created object is registered there until ResetRun
 * clears it. Prefab sizes are measured once and cached, and repeated failures are logged at most
 * once per 10 seconds per owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaVio
{
    // Picks spawn points around the player: a random point within Radius
    // horizontally and Height vertically, dropped onto the ground or cast onto
    // a wall. No spawn is placed within MinSeparation of an earlier registered
    // spawn, and a valid spot is found before anything is instantiated, so a
    // failure never leaves an object behind.
    internal static class SpawnVolume
    {
        /// <summary>
        /// Horizontal reach of TryCandidate: distances are drawn up to this value from the player's
        /// position in the XZ plane.
        /// </summary>
        internal const float Radius = 20f;
        /// <summary>
        /// Full vertical span of candidates, centred on the player, so offsets run from -50 to +50;
        /// SpawnFree and SpawnRelaxed separately reject ground hits more than 50 from the player's
        /// height.
        /// </summary>
        internal const float Height = 100f;
        /// <summary>
        /// Distance passed to ModSpawnRegistry.IsClear in every placement mode.
        /// </summary>
        internal const float MinSeparation = 3f;

        /// <summary>
        /// Candidates SpawnFree tries before the roomy fallback; when roomy is set, the first 8 use
        /// the strict room check.
        /// </summary>
        private const int FreeAttempts = 16;
        /// <summary>
        /// Wall candidates SpawnOnSurface tries before it gives up and logs.
        /// </summary>
        private const int SurfaceAttempts = 20;

        /// <summary>
        /// Measurement of a prefab: the world-space size of the union of its renderer bounds, else
        /// of its collider bounds, else a unit cube.
        /// </summary>
        private struct Size { internal Vector3 Dimensions; }

        /// <summary>
        /// Keyed by the prefab's instance id and filled by SizeOf; ResetRun does not clear it, so
        /// each prefab is measured once for the life of the process.
        /// </summary>
        private static readonly Dictionary<int, Size> SizeCache = new Dictionary<int, Size>();

        /// <summary>
        /// Unscaled time before which LogFailure stays silent for an owner; owner names match
        /// regardless of case.
        /// </summary>
        private static readonly Dictionary<string, float> NextFailureLogTime =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Places prefab standing on a surface near the player and returns the instance, or null on
        /// null arguments, a failed instantiation or no valid spot. Each attempt needs a ground
        /// point within 50 height of the player, MinSeparation from registered spawns, and room for
        /// the body as judged by HasRoom; roomy callers get the strict check early and SpawnRelaxed
        /// afterwards.
        /// </summary>
        internal static GameObject SpawnFree(GameObject prefab, ENT_Player player, string owner, bool roomy)
        {
            if (prefab == null || player == null) return null;

            Size size = SizeOf(prefab);
            // Clearance is half the wider horizontal extent, at least 0.35: a 2 by 3 by 1 prefab
            // gives max(2, 1) * 0.5 = 1, while a 0.4-wide one is raised from 0.2 to 0.35.
            float clearance = Mathf.Max(0.35f, Mathf.Max(size.Dimensions.x, size.Dimensions.z) * 0.5f);
            // Body height for the overhead ray and the probe centre, never below 0.6.
            float height = Mathf.Max(0.6f, size.Dimensions.y);

            for (int attempt = 0; attempt < FreeAttempts; attempt++)
            {
                Vector3 feet;
                // A candidate with no surface within reach above or below is skipped and still
                // uses up an attempt.
                if (!TryGroundPoint(player, out feet)) continue;

                // Too far above or below the player is not "around him".
                if (Mathf.Abs(feet.y - player.transform.position.y) > 50f) continue;
                if (!ModSpawnRegistry.IsClear(feet, MinSeparation)) continue;

                // Roomy bodies get the stricter room check on the first half of the attempts.
                bool strictRoom = roomy && attempt < 8;
                // With roomy set, attempts 0 to 7 must pass the strict check and attempts 8 to 15
                // only the single-sphere one.
                if (!HasRoom(feet, clearance, height, strictRoom)) continue;

                try
                {
                    // Lifted 0.05 above the hit point so the body does not start touching the
                    // surface it stands on.
                    GameObject result = UnityEngine.Object.Instantiate(prefab, feet + Vector3.up * 0.05f, Quaternion.identity);
                    // Registering right after creation makes this spawn count in later separation
                    // checks.
                    ModSpawnRegistry.Register(result);
                    WKLog.Info("SpawnVolume: free spawn '" + prefab.name + "' r=" +
                        Horizontal(player, feet).ToString("0.0") + "m dy=" +
                        (feet.y - player.transform.position.y).ToString("0.0") + "m clearance=" +
                        clearance.ToString("0.0") + "m (" + owner + ").");
                    return result;
                }
                catch (Exception ex)
                {
                    WKLog.Warn("SpawnVolume: free spawn failed (" + owner + "): " + ex.Message);
                    // An exception ends the call at once: no further attempts, no relaxed fallback
                    // and no throttled failure log.
                    return null;
                }
            }

            // A roomy body may settle for less room on a few more tries: part of
            // its base may then clip a wall.
            if (roomy)
            {
                GameObject relaxed = SpawnRelaxed(prefab, player, owner, size);
                if (relaxed != null) return relaxed;
            }

            // Reached only when every attempt and, for roomy bodies, the fallback found no spot.
            LogFailure(owner, "free", prefab.name);
            return null;
        }

        // Looser fallback: only the lower part of the body must be free.
        private static GameObject SpawnRelaxed(GameObject prefab, ENT_Player player, string owner, Size size)
        {
            // The probe is a quarter of the narrower horizontal extent, at least 0.3, far smaller
            // than SpawnFree's sphere: a 2 by 3 by 1 prefab gives max(0.3, 0.25) = 0.3.
            float probeRadius = Mathf.Max(0.3f, Mathf.Min(size.Dimensions.x, size.Dimensions.z) * 0.25f);
            float height = Mathf.Max(0.5f, size.Dimensions.y);

            // Six attempts with the same ground, height and separation filters as SpawnFree, but
            // with no overhead ray and no side rays.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector3 feet;
                if (!TryGroundPoint(player, out feet)) continue;
                if (Mathf.Abs(feet.y - player.transform.position.y) > 50f) continue;
                if (!ModSpawnRegistry.IsClear(feet, MinSeparation)) continue;

                // The probe sits a quarter of the way up the body plus 0.2: for height 3 that is
                // 0.95 above the feet.
                Vector3 mid = feet + Vector3.up * (height * 0.25f + 0.2f);
                Collider[] found = Physics.OverlapSphere(mid, probeRadius, ~0, QueryTriggerInteraction.Ignore);
                // Colliders whose tops lie at most 0.35 above the feet count as floor; anything
                // else touching the probe rejects the spot.
                if (NearCount(found, feet) > 0) continue;

                try
                {
                    GameObject result = UnityEngine.Object.Instantiate(prefab, feet + Vector3.up * 0.05f, Quaternion.identity);
                    ModSpawnRegistry.Register(result);
                    WKLog.Info("SpawnVolume: relaxed spawn '" + prefab.name + "' r=" +
                        Horizontal(player, feet).ToString("0.0") + "m dy=" +
                        (feet.y - player.transform.position.y).ToString("0.0") + "m (" + owner + ").");
                    return result;
                }
                catch (Exception ex)
                {
                    WKLog.Warn("SpawnVolume: relaxed spawn failed (" + owner + "): " + ex.Message);
                    return null;
                }
            }

            // Returns null without logging; SpawnFree logs the failure.
            return null;
        }

        // Snaps to a nearby wall, facing out from it.
        internal static GameObject SpawnOnSurface(GameObject prefab, ENT_Player player, string owner)
        {
            // Unlike SpawnFree, the prefab's size plays no part in choosing a wall spot.
            if (prefab == null || player == null) return null;

            for (int attempt = 0; attempt < SurfaceAttempts; attempt++)
            {
                Vector3 observer;
                // Here the candidate is not grounded: it is a point from which a ray is cast back
                // toward the player.
                if (!TryCandidate(player, out observer)) continue;

                Vector3 toward = player.transform.position - observer;
                // A candidate within 0.1 of the player gives no usable direction toward him.
                if (toward.sqrMagnitude < 0.01f) continue;

                // Adding up to 0.35 of a random point in the unit sphere spreads the rays around
                // the player instead of aiming all of them at him; renormalising keeps a unit
                // direction.
                Vector3 direction = (toward.normalized + UnityEngine.Random.insideUnitSphere * 0.35f).normalized;
                RaycastHit hit;
                // Only a hit within 25 of the candidate counts; the normal test that follows
                // rejects normals within about 45.6 degrees of straight up or down, since 0.7 is
                // the cosine of that angle.
                if (!Physics.Raycast(observer, direction, out hit, 25f, ~0, QueryTriggerInteraction.Ignore)) continue;

                // Floors and ceilings are skipped; only walls are used.
                if (Mathf.Abs(hit.normal.y) >= 0.7f) continue;
                if (!ModSpawnRegistry.IsClear(hit.point, MinSeparation)) continue;

                // A second ray from just in front of the wall along its normal must travel 1 unit
                // without a hit, so spots facing a narrow gap or a nearby object are rejected.
                if (Physics.Raycast(hit.point + hit.normal * 0.1f, hit.normal, 1f, ~0, QueryTriggerInteraction.Ignore))
                    continue;

                try
                {
                    // Turns the prefab's up axis along the wall normal, so it sticks out of the
                    // wall.
                    Quaternion rotation = Quaternion.FromToRotation(Vector3.up, hit.normal);
                    GameObject result = UnityEngine.Object.Instantiate(prefab, hit.point + hit.normal * 0.05f, rotation);
                    ModSpawnRegistry.Register(result);
                    WKLog.Info("SpawnVolume: surface spawn '" + prefab.name + "' normal=" + hit.normal.ToString("0.0") + " (" + owner + ").");
                    return result;
                }
                catch (Exception ex)
                {
                    WKLog.Warn("SpawnVolume: surface spawn failed (" + owner + "): " + ex.Message);
                    return null;
                }
            }

            LogFailure(owner, "surface", prefab.name);
            return null;
        }

        /// <summary>
        /// Clears only the separation registry; the size cache and the failure-log throttle persist
        /// across runs.
        /// </summary>
        internal static void ResetRun()
        {
            ModSpawnRegistry.Reset();
        }

        // Room above the feet: nothing overhead within the body height and
        // nothing inside the body volume.
        private static bool HasRoom(Vector3 feet, float radius, float height, bool strictRoom)
        {
            // Probe centre at mid-body, raised 0.2 like the ray start: height 3 puts it 1.7 above
            // the feet.
            Vector3 center = feet + Vector3.up * (height * 0.5f + 0.2f);

            // Anything overhead lower than the body height blocks the spot.
            RaycastHit up;
            // The ray runs height + 1 up from 0.2 above the feet, but only hits below feet.y +
            // height block: for height 3, a ceiling 2.8 above the feet rejects the spot, while one
            // at 3.5 does not.
            if (Physics.Raycast(feet + Vector3.up * 0.2f, Vector3.up, out up, height + 1f, ~0, QueryTriggerInteraction.Ignore)
                && up.point.y < feet.y + height)
                return false;

            if (!strictRoom)
            {
                // The lenient check is one sphere of half the clearance: clearance 1 gives a
                // radius of 0.5.
                Collider[] atCenter = Physics.OverlapSphere(center, radius * 0.5f, ~0, QueryTriggerInteraction.Ignore);
                return NearCount(atCenter, feet) == 0;
            }

            // The strict check also needs a wider body volume and its sides to
            // be empty.
            Collider[] found = Physics.OverlapSphere(center, radius * 0.55f, ~0, QueryTriggerInteraction.Ignore);
            // The strict sphere is 0.55 of clearance; any overlapping non-floor collider fails it.
            if (NearCount(found, feet) > 0) return false;

            // Eight horizontal rays at 45-degree steps from the centre, each 0.8 of clearance long
            // (0.8 for clearance 1), so a wall that close on any side fails the spot.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * 0.25f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (Physics.Raycast(center, direction, radius * 0.8f, ~0, QueryTriggerInteraction.Ignore)) return false;
            }

            return true;
        }

        // Only geometry overlapping the body counts as in the way. Geometry
        // entirely below the feet is the floor, which is what it is meant to
        // stand on.
        private static int NearCount(Collider[] colliders, Vector3 feet)
        {
            // A null array counts as zero, and null entries are skipped.
            int count = 0;
            for (int i = 0; colliders != null && i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null) continue;
                // A collider is ignored when the top of its bounds is no higher than 0.35 above
                // the feet: a floor slab topping out at feet level is skipped, but a 0.5-high step
                // counts.
                if (collider.bounds.max.y <= feet.y + 0.35f) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Casts down from a random candidate first and, only if that misses, up; the returned
        /// point is wherever that ray hit.
        /// </summary>
        private static bool TryGroundPoint(ENT_Player player, out Vector3 point)
        {
            point = Vector3.zero;

            Vector3 candidate;
            if (!TryCandidate(player, out candidate)) return false;

            RaycastHit hit;
            // The downward ray starts 2 above the candidate and reaches 80, so it finds floors
            // down to 78 below the candidate.
            if (Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out hit, 80f, ~0, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                return true;
            }

            // The fallback ray starts 2 below and goes up 80, returning the first surface above,
            // such as the underside of a ceiling.
            if (Physics.Raycast(candidate - Vector3.up * 2f, Vector3.up, out hit, 80f, ~0, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Succeeds for any non-null player; a null player returns false.
        /// </summary>
        private static bool TryCandidate(ENT_Player player, out Vector3 candidate)
        {
            candidate = Vector3.zero;
            if (player == null) return false;

            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // The square root of a uniform draw spreads points evenly over the disc's area instead
            // of bunching them at the centre: a draw of 0.25 gives distance 10, and a quarter of
            // the area lies within that.
            float distance = Radius * Mathf.Sqrt(UnityEngine.Random.Range(0f, 1f));
            // Vertical offset is uniform in -50 to +50.
            float vertical = UnityEngine.Random.Range(-Height * 0.5f, Height * 0.5f);
            Vector3 centre = player.transform.position;

            candidate = centre + new Vector3(
                Mathf.Cos(angle) * distance,
                vertical,
                Mathf.Sin(angle) * distance);
            return true;
        }

        /// <summary>
        /// Distance in the XZ plane only, used in log lines.
        /// </summary>
        private static float Horizontal(ENT_Player player, Vector3 point)
        {
            Vector3 delta = point - player.transform.position;
            delta.y = 0f;
            return delta.magnitude;
        }

        private static Size SizeOf(GameObject prefab)
        {
            int id = prefab.GetInstanceID();
            Size cached;
            if (SizeCache.TryGetValue(id, out cached)) return cached;

            Bounds bounds = new Bounds(prefab.transform.position, Vector3.zero);
            bool initialized = false;
            // Passing true includes inactive children, so parts hidden on the prefab still count
            // toward its size.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                if (!initialized) { bounds = renderers[i].bounds; initialized = true; }
                else bounds.Encapsulate(renderers[i].bounds);
            }

            if (!initialized)
            {
                // Colliders are used only when the prefab has no renderer at all.
                Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] == null) continue;
                    if (!initialized) { bounds = colliders[i].bounds; initialized = true; }
                    else bounds.Encapsulate(colliders[i].bounds);
                }
            }

            // With neither renderers nor colliders, the prefab is treated as a unit cube.
            if (!initialized) bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 1f));

            Size size = new Size { Dimensions = bounds.size };
            SizeCache[id] = size;
            return size;
        }

        private static void LogFailure(string owner, string mode, string prefabName)
        {
            float next;
            // Returns early while the owner's last warning is under 10 seconds old; free and
            // surface failures for the same owner share this window.
            if (NextFailureLogTime.TryGetValue(owner, out next) && Time.unscaledTime < next) return;
            // Unscaled time keeps the throttle independent of Time.timeScale.
            NextFailureLogTime[owner] = Time.unscaledTime + 10f;
            WKLog.Warn("SpawnVolume: no valid " + mode + " point for '" + prefabName + "' (" + owner + ").");
        }
    }
}
