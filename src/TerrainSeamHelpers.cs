/*
 * Geometry and mesh helpers. SurfaceMath tests whether a point lies near a triangle in the XZ
 * plane, within a vertical tolerance. GatePressLatch turns a held input into single, debounced
 * presses. DoorEdges builds flat cap meshes over a door mesh's cut sides; RimHull supplies each
 * cap's outline and EdgeUV carries the wood texture coordinates onto it. LiveTerrainSeam keeps
 * modified copies of each registered terrain tile's meshes and swaps them in whenever the tile
 * hands over a streamed mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OpenCierzo
{
    internal static class SurfaceMath
    {
        /// <summary>
        /// Inside the triangle's XZ footprint, the point must be within vertical of the
        /// interpolated height. Outside it, the point qualifies if it is within reach horizontally
        /// of any edge and within vertical of that edge's height at the closest point.
        /// </summary>
        internal static bool Near(float x, float y, float z, float reach, float vertical, float ax, float ay, float az,
                                  float bx, float by, float bz, float cx, float cy, float cz)
        {
            float surface;
            if (Height(x, z, ax, ay, az, bx, by, bz, cx, cy, cz, out surface))
                return Math.Abs(y - surface) <= vertical;
            return NearEdge(x, y, z, reach, vertical, ax, ay, az, bx, by, bz)
                || NearEdge(x, y, z, reach, vertical, bx, by, bz, cx, cy, cz)
                || NearEdge(x, y, z, reach, vertical, cx, cy, cz, ax, ay, az);
        }

        private static bool NearEdge(float x, float y, float z, float reach, float vertical, float ax, float ay, float az,
                                     float bx, float by, float bz)
        {
            double dx = bx - ax, dz = bz - az;
            // length is the squared XZ length, so edges shorter than 0.001 horizontally are
            // rejected as degenerate.
            double length = dx * dx + dz * dz;
            if (length < .000001) return false;
            // Clamping t to [0,1] keeps the nearest point on the segment. For an edge from (0,0)
            // to (10,0) and a point at x=4, z=3, t is 0.4 and the horizontal distance is 3.
            double t = Math.Max(0, Math.Min(1, ((x - ax) * dx + (z - az) * dz) / length));
            double px = ax + t * dx - x, pz = az + t * dz - z;
            return px * px + pz * pz <= reach * reach && Math.Abs(y - (ay + t * (by - ay))) <= vertical;
        }

        internal static bool Height(float x, float z, float ax, float ay, float az, float bx, float by, float bz,
                                    float cx, float cy, float cz, out float height)
        {
            // Barycentric weights in XZ. A near-zero d means the triangle is edge-on from above,
            // so no height is produced and height stays 0.
            double d = (double)(bz - cz) * (ax - cx) + (double)(cx - bx) * (az - cz);
            height = 0;
            if (Math.Abs(d) < .000001) return false;
            // For A=(0,0), B=(1,0), C=(0,1) with heights 0, 4 and 8, the point (0.25, 0.25) gives
            // weights 0.5, 0.25 and 0.25, so its height is 3.
            double a = ((double)(bz - cz) * (x - cx) + (double)(cx - bx) * (z - cz)) / d;
            double b = ((double)(cz - az) * (x - cx) + (double)(ax - cx) * (z - cz)) / d;
            double c = 1 - a - b;
            // The small negative tolerance keeps points lying exactly on an edge inside, so
            // neighbouring triangles leave no gap.
            if (a < -.00001 || b < -.00001 || c < -.00001) return false;
            height = (float)(a * ay + b * by + c * cy);
            return true;
        }
    }

    /// <summary>
    /// Reports a press only when the input first goes down, and ignores a new press in the same
    /// frame or within 0.25 seconds of the last accepted one.
    /// </summary>
    internal sealed class GatePressLatch
    {
        private bool held;
        private int lastFrame = -1;
        private float lastTime = -100;

        internal bool Sample(bool down, int frame, float time)
        {
            // Only a release clears held, so a continuous hold yields at most one press.
            if (!down) { Release(); return false; }
            return Press(frame, time);
        }

        internal bool Press(int frame, float time)
        {
            if (held) return false;
            held = true;
            // held is already set when the cooldown rejects a press, so holding through the
            // cooldown never turns into a late press; the input must be released first. lastTime
            // starts at -100 so the very first press passes.
            if (frame == lastFrame || time - lastTime < .25f) return false;
            lastFrame = frame;
            lastTime = time;
            return true;
        }
        internal void Release() { held = false; }
    }

    internal static class DoorEdges
    {
        /// <summary>
        /// Caps the side planes at the door's minimum X (facing -X) and maximum X (facing +X), and
        /// a horizontal plane at a fixed Y (facing up).
        /// </summary>
        internal static void Add(Transform parent, Mesh door, MeshRenderer original)
        {
            Cap(parent, door, original, 0, door.bounds.min.x, -1);
            Cap(parent, door, original, 0, door.bounds.max.x, 1);
            Cap(parent, door, original, 1, 3.82f, 1);
        }

        private static void Cap(Transform parent, Mesh door, MeshRenderer original, int axis, float plane, int sign)
        {
            Vector3[] vertices = door.vertices;
            EdgeUV mapping = WoodMapping(door);
            var points = new List<RimPoint>();
            // Only vertices referenced by triangles are considered, each index once.
            var unique = new HashSet<int>(door.triangles);
            foreach (int i in unique)
            {
                float fixedCoord = axis == 0 ? vertices[i].x : vertices[i].y;
                // Vertices within 0.002 of the plane become 2D points in that plane: (Y, Z) for
                // side caps and (X, Z) for the top cap.
                if (Mathf.Abs(fixedCoord - plane) < .002f)
                    points.Add(new RimPoint(axis == 0 ? vertices[i].y : vertices[i].x, vertices[i].z, i));
            }
            var hull = RimHull.Build(points);
            // Fewer than three hull points cannot form a face, so no cap is made.
            if (hull.Count < 3) return;
            Vector3[] v = new Vector3[hull.Count];
            Vector2[] u = new Vector2[hull.Count];
            Vector3[] n = new Vector3[hull.Count];
            for (int i = 0; i < hull.Count; i++)
            {
                v[i] = vertices[hull[i].Index];
                // Snaps each vertex exactly onto the plane so the cap is flat.
                if (axis == 0) v[i].x = plane; else v[i].y = plane;
                // The depth offset from the door's centre Z stands in for X on side caps, and for
                // Y on the top cap, measured around the sampled wood triangle's centroid. This
                // lets the wood texture run across the cut.
                u[i] = axis == 0
                    ? Map(mapping, mapping.AnchorX + v[i].z - door.bounds.center.z, v[i].y)
                    : Map(mapping, v[i].x, mapping.AnchorY + v[i].z - door.bounds.center.z);
                n[i] = (axis == 0 ? Vector3.right : Vector3.up) * sign;
            }
            // reverse picks the fan winding per cap: reversed for the -X side and the top, kept
            // for the +X side.
            bool reverse = axis == 0 ? sign < 0 : sign > 0;
            var triangles = new List<int>();
            // Triangulates the convex hull as a fan from its first point, so n hull points give
            // n-2 triangles.
            for (int i = 1; i < hull.Count - 1; i++)
            {
                triangles.Add(0); triangles.Add(reverse ? i + 1 : i); triangles.Add(reverse ? i : i + 1);
            }
            Mesh cap = OwnedAssets.Keep(new Mesh());
            cap.name = "OpenCierzo_DoorCutEdge";
            cap.vertices = v; cap.uv = u; cap.normals = n; cap.triangles = triangles.ToArray();
            cap.RecalculateTangents(); cap.RecalculateBounds();
            var go = new GameObject("OpenCierzo_DoorEdge");
            go.layer = original.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = cap;
            var renderer = go.AddComponent<MeshRenderer>();
            // Uses the door's second material, the same submesh that WoodMapping samples through
            // GetTriangles(1).
            renderer.sharedMaterial = original.sharedMaterials[1];
            renderer.shadowCastingMode = original.shadowCastingMode;
            renderer.receiveShadows = original.receiveShadows;
        }

        private static Vector2 Map(EdgeUV mapping, float x, float y)
        {
            float u, v;
            mapping.Map(x, y, out u, out v);
            return new Vector2(u, v);
        }

        /// <summary>
        /// Among submesh 1 triangles whose normal is within about 18 degrees of the Z axis and
        /// whose centroid has |x| of at least 0.65 and y between -0.7 and 2.7, keeps the one with
        /// the largest |normal.z| that also yields a valid UV mapping. Because the cross product is
        /// not normalised, the largest qualifying triangle wins. If none qualifies, it throws.
        /// </summary>
        private static EdgeUV WoodMapping(Mesh door)
        {
            Vector3[] v = door.vertices;
            Vector2[] u = door.uv;
            int[] triangles = door.GetTriangles(1);
            float best = 0;
            EdgeUV result = null;
            for (int t = 0; t < triangles.Length; t += 3)
            {
                int A = triangles[t], B = triangles[t + 1], C = triangles[t + 2];
                Vector3 c = (v[A] + v[B] + v[C]) / 3, normal = Vector3.Cross(v[B] - v[A], v[C] - v[A]);
                if (Mathf.Abs(normal.z) < normal.magnitude * .95f || Mathf.Abs(c.x) < .65f || c.y > 2.7f || c.y < -.7f)
                    continue;
                EdgeUV mapping;
                if (Mathf.Abs(normal.z) > best && EdgeUV.TryCreate(v[A].x, v[A].y, v[B].x, v[B].y, v[C].x, v[C].y,
                    u[A].x, u[A].y, u[B].x, u[B].y, u[C].x, u[C].y, out mapping))
                { best = Mathf.Abs(normal.z); result = mapping; }
            }
            if (result == null) throw new InvalidOperationException("No suitable gate wood surface for edge mapping.");
            return result;
        }
    }

    internal struct RimPoint
    {
        internal float U, V; internal int Index;
        internal RimPoint(float u, float v, int index) { U = u; V = v; Index = index; }
    }

    internal static class RimHull
    {
        private static float Cross(RimPoint a, RimPoint b, RimPoint c)
        {
            return (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
        }
        /// <summary>
        /// Monotone-chain convex hull. Points are sorted by U, then V. Any point within 0.0001 of
        /// the previous sorted point is dropped. The lower and upper chains are then built, and the
        /// &lt;= tolerance also removes collinear points, so the hull comes out counter-clockwise
        /// in (U, V).
        /// </summary>
        internal static List<RimPoint> Build(List<RimPoint> input)
        {
            var points = new List<RimPoint>(input);
            points.Sort((a, b) => { int x = a.U.CompareTo(b.U); return x == 0 ? a.V.CompareTo(b.V) : x; });
            var unique = new List<RimPoint>();
            foreach (var p in points)
            {
                if (unique.Count == 0 || Math.Abs(p.U - unique[unique.Count - 1].U) > .0001f ||
                    Math.Abs(p.V - unique[unique.Count - 1].V) > .0001f)
                    unique.Add(p);
            }
            var hull = new List<RimPoint>();
            foreach (var p in unique)
            {
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= .000001f)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // lower marks where the upper chain starts, so its pops never remove points from the
            // lower chain.
            int lower = hull.Count;
            for (int i = unique.Count - 2; i >= 0; i--)
            {
                var p = unique[i];
                while (hull.Count > lower && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= .000001f)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // The upper pass ends back at the first point; that duplicate is dropped. A single
            // unique point stays as a one-point hull.
            if (hull.Count > 1) hull.RemoveAt(hull.Count - 1);
            return hull;
        }
    }

    internal sealed class EdgeUV
    {
        /// <summary>
        /// Centroid of the source triangle, which DoorEdges uses as the origin for depth offsets.
        /// </summary>
        internal float AnchorX, AnchorY;
        private float x, y, u, v, ux, uy, vx, vy;

        /// <summary>
        /// Solves the affine map from the triangle's 2D positions to its UVs. ux, uy, vx and vy are
        /// UV gradients found by inverting the 2x2 edge matrix. Example: A(0,0), B(2,0), C(0,1)
        /// with UVs (0,0), (1,0), (0,1) give det 2, ux 0.5 and vy 1, so Map(1, 0.5) returns (0.5,
        /// 0.5).
        /// </summary>
        internal static bool TryCreate(float ax, float ay, float bx, float by, float cx, float cy,
                                       float au, float av, float bu, float bv, float cu, float cv,
                                       out EdgeUV result)
        {
            result = null;
            float x = bx - ax, y = by - ay, a = cx - ax, b = cy - ay;
            float det = x * b - y * a;
            float uvDet = (bu - au) * (cv - av) - (bv - av) * (cu - au);
            // Rejects triangles whose position area or UV area is near zero, because their
            // gradients would be undefined.
            if (Math.Abs(det) < .0001f || Math.Abs(uvDet) < .000001f) return false;
            result = new EdgeUV
            {
                x = ax, y = ay, u = au, v = av,
                AnchorX = (ax + bx + cx) / 3, AnchorY = (ay + by + cy) / 3,
                ux = ((bu - au) * b - (cu - au) * y) / det, uy = (x * (cu - au) - a * (bu - au)) / det,
                vx = ((bv - av) * b - (cv - av) * y) / det, vy = (x * (cv - av) - a * (bv - av)) / det
            };
            return true;
        }

        internal void Map(float px, float py, out float pu, out float pv)
        {
            // Reproduces each corner's UV exactly and extends the map linearly beyond the
            // triangle.
            pu = u + (px - x) * ux + (py - y) * uy;
            pv = v + (px - x) * vx + (py - y) * vy;
        }
    }

    internal static class LiveTerrainSeam
    {
        /// <summary>
        /// Per-tile state, keyed in Tiles by the control's instance ID. Copies maps each source
        /// mesh the tile has received to its modified copy.
        /// </summary>
        private sealed class Tile
        {
            internal Vector3 Point, Normal;
            internal GroundJoin Blend;
            internal bool Cut;
            internal readonly Dictionary<Mesh, Mesh> Copies = new Dictionary<Mesh, Mesh>();
            internal MeshCollider Collider;
            internal MeshFilter Filter;
            internal readonly List<Mesh> Retired = new List<Mesh>();

            /// <summary>
            /// Destroys copies whose source mesh has itself been destroyed (detected by Unity's
            /// null check on the key). A copy is kept if it is the one being requested or is still
            /// assigned to the tile's filter or collider.
            /// </summary>
            internal void Prune(Mesh requested)
            {
                var rendered = Filter ? Filter.sharedMesh : null;
                var collider = Collider ? Collider.sharedMesh : null;
                foreach (var pair in Copies)
                    if (!pair.Key && pair.Value != requested && pair.Value != rendered && pair.Value != collider)
                        Retired.Add(pair.Key);
                // Keys are first gathered in Retired because the dictionary cannot be changed
                // while it is being enumerated.
                foreach (var key in Retired)
                {
                    UnityEngine.Object.Destroy(Copies[key]);
                    Copies.Remove(key);
                }
                Retired.Clear();
            }
        }

        private static readonly Dictionary<int, Tile> Tiles = new Dictionary<int, Tile>();

        internal static void Clear() { Tiles.Clear(); }

        internal static void Register(TerrainMeshRenderControl control, Vector3 point, Vector3 normal,
                                     GroundJoin blend, bool cut, Mesh original, Mesh modified, MeshCollider collider)
        {
            var tile = new Tile
            {
                Point = point, Normal = normal, Blend = blend, Cut = cut, Collider = collider,
                Filter = control.GetComponent<MeshFilter>()
            };
            // Seeds the original-to-modified pairing, so the first Adapt call with the original
            // mesh reuses the prebuilt copy.
            tile.Copies[original] = OwnedAssets.Keep(modified);
            // Registering the same control again replaces its earlier record.
            Tiles[control.GetInstanceID()] = tile;
        }

        internal static void Adapt(TerrainMeshRenderControl control, ref Mesh mesh)
        {
            Tile tile;
            // A null or destroyed mesh, or a control with no record, leaves the mesh unchanged.
            if (!mesh || !Tiles.TryGetValue(control.GetInstanceID(), out tile)) return;
            Mesh copy;
            if (!tile.Copies.TryGetValue(mesh, out copy))
            {
                // A mesh that is already one of the copies, for example one swapped in earlier, is
                // reused rather than cut again.
                foreach (var existing in tile.Copies.Values)
                    if (existing == mesh) { copy = existing; break; }
                if (!copy)
                {
                    if (!mesh.isReadable)
                        throw new InvalidOperationException("Unreadable streamed entrance terrain: " + mesh.name);
                    // Cut tiles get a cut copy and others get a plain instance; both are then
                    // deformed by the blend.
                    copy = tile.Cut
                        ? TerrainSeam.Cut(mesh, control.transform, tile.Point, tile.Normal, tile.Blend)
                        : OwnedAssets.Keep(UnityEngine.Object.Instantiate(mesh));
                    // If deformation throws, the new copy is destroyed before the exception
                    // propagates, so no half-built mesh enters Copies.
                    try { tile.Blend.Deform(copy, control.transform); }
                    catch { UnityEngine.Object.Destroy(copy); throw; }
                    tile.Copies[mesh] = copy;
                }
            }
            // Prune runs after the copy is chosen, so the mesh about to be returned is never
            // destroyed.
            tile.Prune(copy);
            mesh = copy;
            // The collider is reassigned only when it differs, keeping collision on the same copy
            // that is rendered.
            if (tile.Collider && tile.Collider.sharedMesh != copy) tile.Collider.sharedMesh = copy;
        }
    }
}
