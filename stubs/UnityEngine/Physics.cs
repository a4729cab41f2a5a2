// Stand-in for the Unity engine (UnityEngine): colliders, rigidbodies and casts against axis-aligned boxes and spheres, plain; no rendering or audio.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
    }

    public partial struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public partial class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(true); } }
        // World-space shape: an axis-aligned box (local center/size scaled), or a sphere when WorldRadius >= 0.
        internal virtual Bounds WorldBox { get { return Box(Vector3.zero, Vector3.zero); } }
        internal virtual float WorldRadius { get { return -1f; } }
        internal Bounds Box(Vector3 center, Vector3 size)
        {
            Vector3 s = Vector3.Scale(size, transform.lossyScale);
            return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }
        public Bounds bounds { get { return WorldBox; } }
        public Vector3 ClosestPoint(Vector3 p)
        {
            Bounds b = WorldBox;
            Vector3 d = p - b.center;
            return WorldRadius < 0f ? b.ClosestPoint(p) : d.magnitude <= WorldRadius ? p : b.center + d.normalized * WorldRadius;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds WorldBox { get { return Box(center, size); } }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override float WorldRadius { get { Vector3 s = Box(center, Vector3.one).size; return radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)); } }
        internal override Bounds WorldBox { get { return new Bounds(transform.TransformPoint(center), Vector3.one * 2f * WorldRadius); } }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds WorldBox
        {
            // The capsule is an axis-aligned box that is radius*2 wide and max(height, radius*2)
            // long on the chosen axis, without rounded ends, unlike Unity's true capsule. For
            // example, radius 0.5, height 2 and direction 1 give a 1 by 2 by 1 box.
            get { Vector3 s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return Box(center, s); }
        }
    }

    public partial class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;
        /// <summary>
        /// The collider is only the mesh's bounding box, or a unit box when no mesh is set, whether
        /// or not convex is set, unlike Unity, which collides against the mesh's triangles.
        /// </summary>
        internal override Bounds WorldBox { get { return sharedMesh != null ? Box(sharedMesh.bounds.center, sharedMesh.bounds.size) : Box(Vector3.zero, Vector3.one); } }
    }

    public partial class CharacterController : Collider
    {
        public float radius = 0.5f, height = 2f;
        public Vector3 center, velocity;
        public bool isGrounded;
        internal override Bounds WorldBox { get { return Box(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f)); } }
        /// <summary>
        /// Moves the transform straight by motion without any collision test, and never sets
        /// isGrounded, unlike Unity, whose Move slides along colliders and updates isGrounded. For
        /// example, a motion of (0, 0, 1) with deltaTime 0.05 gives a velocity of (0, 0, 20).
        /// </summary>
        public void Move(Vector3 motion) { transform.position += motion; velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero; }
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// These values are only stored, and EngineLoop.Step never integrates velocity or applies
        /// gravity, unlike Unity, whose physics moves non-kinematic bodies.
        /// </summary>
        public Vector3 velocity, angularVelocity;
        public bool isKinematic, useGravity = true;
        public Vector3 linearVelocity { get { return velocity; } set { velocity = value; } }
        /// <summary>
        /// The empty body does nothing, unlike Unity, where this call wakes a sleeping body.
        /// </summary>
        public void WakeUp() { }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers = true;

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (Object o in Object.Live.ToArray())
            {
                if (!(o is Collider c) || c.destroyed || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if (((1 << c.gameObject.layer) & mask) == 0) continue;
                if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) continue;
                yield return c;
            }
        }

        // Ray (grown by radius) against a box or sphere: entry distance and normal; shapes the ray starts in are not hit.
        static bool Cast(Collider c, Vector3 o, Vector3 d, float radius, out float dist, out Vector3 normal)
        {
            Bounds b = c.WorldBox; dist = 0f; normal = -d;
            float r = c.WorldRadius;
            if (r >= 0f)
            {
                r += radius;
                Vector3 m = o - b.center;
                float bq = Vector3.Dot(m, d), cq = Vector3.Dot(m, m) - r * r;
                if (cq <= 0f || bq > 0f) return false;
                float disc = bq * bq - cq;
                if (disc < 0f) return false;
                dist = -bq - (float)Math.Sqrt(disc);
                normal = (o + d * dist - b.center).normalized;
                return true;
            }
            Vector3 min = b.min - Vector3.one * radius, max = b.max + Vector3.one * radius;
            float tmin = 0f, tmax = float.MaxValue; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false;
            dist = tmin; normal = Vector3.zero; normal[axis] = sign;
            return true;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (!Cast(c, origin, d, radius, out float dist, out Vector3 n) || dist > maxDistance) continue;
                Vector3 at = origin + d * dist;
                hits.Add(new RaycastHit { point = radius > 0f ? c.ClosestPoint(at) : at, normal = n, distance = dist, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = SphereCastAll(origin, radius, direction, maxDistance, layerMask, q);
            hit = all.Length > 0 ? all[0] : default(RaycastHit);
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 center, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> r = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
                if ((c.ClosestPoint(center) - center).sqrMagnitude <= radius * radius) r.Add(c);
            return r.ToArray();
        }
        public static bool CheckSphere(Vector3 center, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(center, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> r = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                // Closest approach of segment p0-p1 to the shape, sampled along the segment.
                for (int i = 0; i <= 8; i++)
                {
                    Vector3 p = Vector3.Lerp(p0, p1, i / 8f);
                    if ((c.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) { r.Add(c); break; }
                }
            }
            return r.ToArray();
        }
        public static bool CheckCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(p0, p1, radius, layerMask, q).Length > 0;
    }
}
