// Stand-in for the engine assembly UnityEngine: colliders and ray queries against the enabled
// colliders of loaded scenes (oriented boxes, mesh triangles, terrain planes less their holes).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public PhysicMaterial sharedMaterial { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>Nearest hit of a ray in world space, or false.</summary>
        internal virtual bool Cast(Ray ray, float max, out RaycastHit hit) { hit = default; return false; }
        public bool Raycast(Ray ray, out RaycastHit hit, float max) => Cast(ray, max, out hit);
        /// <summary>
        /// Uses the bounds box in this stub; Unity finds the closest point on the collider's actual
        /// shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }
    public class PhysicMaterial : Object { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Geometry.WorldBounds(transform, new Bounds(center, size));
        internal override bool Cast(Ray ray, float max, out RaycastHit hit)
        {
            hit = default;
            var m = transform.localToWorldMatrix; var inv = m.inverse;
            var o = inv.MultiplyPoint3x4(ray.origin) - center; var d = inv.MultiplyVector(ray.direction);
            var e = size * .5f; float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -e[i] || o[i] > e[i]) return false; continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i]; float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2);
            }
            if (tmin > tmax || tmax < 0 || axis < 0) return false;
            if (tmin < 0) return false; // the ray starts inside: the engine reports no hit
            var localPoint = o + d * tmin + center; var point = m.MultiplyPoint3x4(localPoint);
            float dist = Vector3.Distance(ray.origin, point); if (dist > max) return false;
            var n = Vector3.zero; n[axis] = sign;
            hit = new RaycastHit { point = point, distance = dist, normal = transform.TransformDirection(n).normalized, collider = this };
            return true;
        }
    }

    /// <summary>
    /// There is no Cast override, so rays pass through spheres in this stub, while Unity hits them.
    /// The bounds scale the radius by lossyScale.x alone; Unity uses the largest scale axis.
    /// </summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * radius * 2f * transform.lossyScale.x);
    }

    /// <summary>
    /// Rays never hit capsules in this stub. The bounds also ignore direction, rotation and scale,
    /// unlike Unity's.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public override Bounds bounds => sharedMesh ? Geometry.WorldBounds(transform, sharedMesh.bounds) : base.bounds;
        /// <summary>
        /// convex is ignored here and back faces are hit too; by default Unity's raycasts miss the
        /// back faces of a non-convex mesh.
        /// </summary>
        internal override bool Cast(Ray ray, float max, out RaycastHit hit)
        {
            hit = default; if (!sharedMesh) return false;
            var m = transform.localToWorldMatrix; var v = sharedMesh.vertices.Select(p => m.MultiplyPoint3x4(p)).ToArray();
            bool found = false; hit.distance = max;
            for (int s = 0; s < sharedMesh.subMeshCount; s++)
            {
                var t = sharedMesh.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                    if (Triangle(ray, v[t[i]], v[t[i + 1]], v[t[i + 2]], out float d, out Vector3 n) && d <= hit.distance)
                    { found = true; hit = new RaycastHit { distance = d, point = ray.GetPoint(d), normal = n, collider = this }; }
            }
            return found;
        }
        // Both faces count, with the normal turned towards the ray.
        internal static bool Triangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float dist, out Vector3 normal)
        {
            dist = 0; normal = Vector3.Cross(b - a, c - a).normalized;
            var e1 = b - a; var e2 = c - a; var p = Vector3.Cross(ray.direction, e2); float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1f / det; var s = ray.origin - a; float u = Vector3.Dot(s, p) * inv; if (u < 0 || u > 1) return false;
            var q = Vector3.Cross(s, e1); float w = Vector3.Dot(ray.direction, q) * inv; if (w < 0 || u + w > 1) return false;
            dist = Vector3.Dot(e2, q) * inv; if (dist < 0) return false;
            if (Vector3.Dot(normal, ray.direction) > 0) normal = -normal;
            return true;
        }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        /// <summary>
        /// These bounds are flat, with zero height; Unity's include the terrain's height.
        /// </summary>
        public override Bounds bounds { get { var s = terrainData ? terrainData.size : Vector3.zero; return new Bounds(transform.position + new Vector3(s.x, 0, s.z) * .5f, new Vector3(s.x, 0, s.z)); } }
        internal override bool Cast(Ray ray, float max, out RaycastHit hit)
        {
            hit = default; if (!terrainData) return false;
            var origin = transform.position; var size = terrainData.size;
            // March along the ray against the height field, then refine.
            float step = Mathf.Max(.05f, Mathf.Min(size.x, size.z) / Mathf.Max(1, terrainData.heightmapResolution - 1) * .25f);
            float prev = 0f; float? prevAbove = null;
            for (float t = 0f; t <= max + step; t += step)
            {
                float tt = Mathf.Min(t, max); var p = ray.GetPoint(tt);
                float u = (p.x - origin.x) / size.x, w = (p.z - origin.z) / size.z;
                if (u < 0 || u > 1 || w < 0 || w > 1) { prevAbove = null; prev = tt; if (tt >= max) break; continue; }
                float above = p.y - (origin.y + terrainData.GetInterpolatedHeight(u, w));
                if (above <= 0f && (prevAbove ?? 1f) > 0f)
                {
                    float lo = prevAbove.HasValue ? prev : tt, hi = tt;
                    for (int i = 0; i < 24; i++) { float mid = (lo + hi) * .5f; var q = ray.GetPoint(mid); float a = q.y - (origin.y + terrainData.GetInterpolatedHeight((q.x - origin.x) / size.x, (q.z - origin.z) / size.z)); if (a > 0) lo = mid; else hi = mid; }
                    var hp = ray.GetPoint(hi); float hu = (hp.x - origin.x) / size.x, hw = (hp.z - origin.z) / size.z;
                    if (!terrainData.Solid(hu, hw)) return false;
                    float dx = size.x / Mathf.Max(1, terrainData.heightmapResolution - 1), dz = size.z / Mathf.Max(1, terrainData.heightmapResolution - 1);
                    float hx = terrainData.GetInterpolatedHeight(hu + dx / size.x, hw) - terrainData.GetInterpolatedHeight(hu - dx / size.x, hw);
                    float hz = terrainData.GetInterpolatedHeight(hu, hw + dz / size.z) - terrainData.GetInterpolatedHeight(hu, hw - dz / size.z);
                    hit = new RaycastHit { point = hp, distance = hi, normal = new Vector3(-hx / (2 * dx), 1f, -hz / (2 * dz)).normalized, collider = this };
                    return true;
                }
                prevAbove = above; prev = tt; if (tt >= max) break;
            }
            return false;
        }
    }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = .3f;
        public bool isGrounded { get; private set; } = true;
        public Vector3 velocity { get; private set; }
        public bool detectCollisions { get; set; } = true;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2f, height, radius * 2f));
        /// <summary>
        /// Move does no collision in this stub: it shifts the transform by the whole motion and
        /// sets isGrounded from the sign of motion.y alone. Unity sweeps the capsule against
        /// colliders and grounds it only on contact below. stepOffset and detectCollisions are
        /// never read.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            transform.position += motion; velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero;
            isGrounded = motion.y <= 0f; return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = -1, IgnoreRaycastLayer = 4;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        /// <summary>
        /// Empty in this stub, since each query reads the transforms directly.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            SceneManager.LoadedRoots().SelectMany(r => r.GetComponentsInChildren<Collider>(false))
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction); var hits = new List<RaycastHit>();
            // An unbounded ray is capped at 1e6 here, so farther hits are missed; Unity has no
            // such cap.
            if (float.IsInfinity(maxDistance)) maxDistance = 1e6f;
            foreach (var c in Colliders(layerMask, q)) if (c.Cast(ray, maxDistance, out var hit)) hits.Add(hit);
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault(); return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(origin, direction, maxDistance, layerMask, q).Length > 0;

        /// <summary>The capsule is swept as a bundle of rays from its axis and rim; each collider is reported once.</summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Unlike Unity's true capsule sweep, colliders that fit between these rays are missed.
            // Box colliders already overlapping the start give no hit, where Unity reports them at
            // distance zero.
            direction = direction.normalized; var side = Vector3.Cross(direction, Vector3.up); if (side.sqrMagnitude < 1e-6f) side = Vector3.right; side = side.normalized;
            var hits = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i <= 4; i++)
            {
                var axis = Vector3.LerpUnclamped(point1, point2, i / 4f);
                foreach (var offset in new[] { Vector3.zero, side * radius, -side * radius, Vector3.up * radius, Vector3.down * radius })
                    foreach (var h in RaycastAll(axis + offset, direction, maxDistance, layerMask, q))
                        if (!hits.TryGetValue(h.collider, out var old) || h.distance < old.distance) hits[h.collider] = h;
            }
            return hits.Values.ToArray();
        }

        /// <summary>Colliders whose bounds come within the radius of the capsule's axis.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, q).Where(c =>
            {
                var b = c.bounds;
                // Axis samples are tested against each collider's bounds box, not its shape, so
                // colliders can be reported that Unity would find outside the capsule.
                for (int i = 0; i <= 8; i++) { var p = Vector3.LerpUnclamped(point0, point1, i / 8f); if (b.SqrDistance(p) <= radius * radius) return true; }
                return false;
            }).ToArray();
    }
}
