// Stand-in for the engine assembly UnityEngine (namespace UnityEngine.AI): navigation data as
// triangles with areas, per agent type; sampling, triangle-graph paths and ray walks; a builder
// that takes the triangles of mesh sources; agents and obstacles that keep their state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    /// <summary>
    /// Keeps added navigation data, links and agent settings in static tables, and answers every
    /// query from the triangles of the added data, moved by each instance's position and rotation
    /// and filtered by agent type and area bit. Paths are searched over a graph of those triangles,
    /// and rays are checked by stepping along the line and resampling. Agents and obstacles only
    /// store their state.
    /// </summary>
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshObstacleShape { Capsule, Box }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshHit { public Vector3 position, normal; public float distance; public int mask; public bool hit; }
    public struct NavMeshQueryFilter { public int agentTypeID { get; set; } public int areaMask { get; set; } }
    public struct NavMeshTriangulation { public Vector3[] vertices; public int[] indices; public int[] areas; }
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
    }
    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
        public Component component { get; set; }
    }
    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float width { get; set; }
        public float costModifier { get; set; }
        public bool bidirectional { get; set; }
        public int area { get; set; }
        public int agentTypeID { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        internal Vector3[] vertices = new Vector3[0];
        internal int[] indices = new int[0], areas = new int[0];
        internal int agentTypeID;
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Bounds sourceBounds { get; internal set; }
        /// <summary>Sets the baked triangles: what a scene's navigation asset holds.</summary>
        public void SetTriangles(Vector3[] vertices, int[] indices, int[] areas)
        {
            if (indices.Length != areas.Length * 3) throw new ArgumentException("one area per triangle");
            this.vertices = (Vector3[])vertices.Clone(); this.indices = (int[])indices.Clone(); this.areas = (int[])areas.Clone();
        }
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.HasInstance(id);
        public void Remove() => NavMesh.RemoveInstance(id);
    }
    public struct NavMeshLinkInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.HasLink(id);
        public void Remove() => NavMesh.RemoveLink(id);
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        sealed class Tri { public Vector3 a, b, c; public int area, agent; public Vector3 Center => (a + b + c) / 3f; }
        sealed class Instance { public NavMeshData data; public Vector3 position; public Quaternion rotation; }
        static readonly Dictionary<int, Instance> instances = new Dictionary<int, Instance>();
        static readonly Dictionary<int, NavMeshLinkData> links = new Dictionary<int, NavMeshLinkData>();
        static readonly Dictionary<int, NavMeshBuildSettings> settings = new Dictionary<int, NavMeshBuildSettings> { [0] = new NavMeshBuildSettings { agentTypeID = 0, agentRadius = .5f, agentHeight = 2f, agentSlope = 45f, agentClimb = .4f, minRegionArea = 2f } };
        static int nextId = 1, nextAgentType = 1000;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data) => AddNavMeshData(data, data.position, data.rotation);
        public static NavMeshDataInstance AddNavMeshData(NavMeshData data, Vector3 position, Quaternion rotation)
        {
            if (!data) return default;
            int id = nextId++; instances[id] = new Instance { data = data, position = position, rotation = rotation };
            return new NavMeshDataInstance { id = id };
        }
        internal static bool HasInstance(int id) => instances.ContainsKey(id) && instances[id].data;
        internal static void RemoveInstance(int id) => instances.Remove(id);
        public static NavMeshLinkInstance AddLink(NavMeshLinkData link) { int id = nextId++; links[id] = link; return new NavMeshLinkInstance { id = id }; }
        internal static bool HasLink(int id) => links.ContainsKey(id);
        internal static void RemoveLink(int id) => links.Remove(id);

        public static NavMeshBuildSettings CreateSettings() { var s = settings[0]; s.agentTypeID = nextAgentType++; settings[s.agentTypeID] = s; return s; }
        public static NavMeshBuildSettings GetSettingsByID(int id) => settings.TryGetValue(id, out var s) ? s : new NavMeshBuildSettings { agentTypeID = -1 };
        public static void RemoveSettings(int id) { if (id != 0) settings.Remove(id); }

        static IEnumerable<Tri> Triangles()
        {
            foreach (var i in instances.Values)
            {
                if (!i.data) continue;
                var d = i.data;
                for (int k = 0; k + 2 < d.indices.Length; k += 3)
                    yield return new Tri { a = i.position + i.rotation * d.vertices[d.indices[k]], b = i.position + i.rotation * d.vertices[d.indices[k + 1]], c = i.position + i.rotation * d.vertices[d.indices[k + 2]], area = d.areas[k / 3], agent = d.agentTypeID };
            }
        }
        static IEnumerable<Tri> Triangles(int agent, int mask) => Triangles().Where(t => t.agent == agent && (mask & (1 << t.area)) != 0);

        public static NavMeshTriangulation CalculateTriangulation()
        {
            var v = new List<Vector3>(); var idx = new List<int>(); var areas = new List<int>(); var map = new Dictionary<Vector3, int>();
            int Index(Vector3 p) { if (!map.TryGetValue(p, out int n)) { n = v.Count; v.Add(p); map[p] = n; } return n; }
            foreach (var t in Triangles()) { idx.Add(Index(t.a)); idx.Add(Index(t.b)); idx.Add(Index(t.c)); areas.Add(t.area); }
            return new NavMeshTriangulation { vertices = v.ToArray(), indices = idx.ToArray(), areas = areas.ToArray() };
        }

        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask) => Sample(p, out hit, maxDistance, 0, areaMask);
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => Sample(p, out hit, maxDistance, filter.agentTypeID, filter.areaMask);
        static bool Sample(Vector3 p, out NavMeshHit hit, float maxDistance, int agent, int mask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            Tri best = null;
            foreach (var t in Triangles(agent, mask))
            {
                var q = Closest(p, t.a, t.b, t.c); float d = Vector3.Distance(p, q);
                if (d <= maxDistance && d < hit.distance) { best = t; hit = new NavMeshHit { position = q, distance = d, mask = 1 << t.area, hit = true, normal = Vector3.Cross(t.b - t.a, t.c - t.a).normalized }; }
            }
            if (best != null && hit.normal.y < 0) hit.normal = -hit.normal;
            return best != null;
        }

        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path) => FindPath(from, to, 0, areaMask, path);
        public static bool CalculatePath(Vector3 from, Vector3 to, NavMeshQueryFilter filter, NavMeshPath path) => FindPath(from, to, filter.agentTypeID, filter.areaMask, path);
        internal static bool FindPath(Vector3 from, Vector3 to, int agent, int mask, NavMeshPath path)
        {
            path.ClearCorners();
            var tris = Triangles(agent, mask).ToList();
            int start = Nearest(tris, from), end = Nearest(tris, to);
            if (start < 0 || end < 0) return false;
            // Triangles are joined where they share an edge (two vertices) and where a link's ends lie on them.
            var neighbours = tris.Select(_ => new List<int>()).ToArray();
            var byVertex = new Dictionary<Vector3, List<int>>();
            for (int i = 0; i < tris.Count; i++) foreach (var v in new[] { tris[i].a, tris[i].b, tris[i].c }) { var k = Round(v); if (!byVertex.TryGetValue(k, out var l)) byVertex[k] = l = new List<int>(); l.Add(i); }
            for (int i = 0; i < tris.Count; i++)
            {
                var shared = new Dictionary<int, int>();
                foreach (var v in new[] { tris[i].a, tris[i].b, tris[i].c }) foreach (var j in byVertex[Round(v)]) if (j != i) shared[j] = shared.TryGetValue(j, out int n) ? n + 1 : 1;
                neighbours[i].AddRange(shared.Where(s => s.Value >= 2).Select(s => s.Key));
            }
            // Overlapping or touching triangles at nearly the same height are joined too, as a bake
            // of overlapping sources would join them.
            var cells = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                int x0 = Mathf.FloorToInt(Mathf.Min(t.a.x, t.b.x, t.c.x) / 4f), x1 = Mathf.FloorToInt(Mathf.Max(t.a.x, t.b.x, t.c.x) / 4f);
                int z0 = Mathf.FloorToInt(Mathf.Min(t.a.z, t.b.z, t.c.z) / 4f), z1 = Mathf.FloorToInt(Mathf.Max(t.a.z, t.b.z, t.c.z) / 4f);
                for (int x = x0; x <= x1; x++) for (int z = z0; z <= z1; z++) { if (!cells.TryGetValue((x, z), out var l)) cells[(x, z)] = l = new List<int>(); l.Add(i); }
            }
            var tested = new HashSet<(int, int)>();
            foreach (var cell in cells.Values)
                for (int i = 0; i < cell.Count; i++)
                    for (int j = i + 1; j < cell.Count; j++)
                    {
                        int a = cell[i], b = cell[j];
                        if (!tested.Add((a, b)) || neighbours[a].Contains(b)) continue;
                        if (Touch(tris[a], tris[b])) { neighbours[a].Add(b); neighbours[b].Add(a); }
                    }
            foreach (var link in links.Values.Where(l => l.agentTypeID == agent && (mask & (1 << l.area)) != 0))
            {
                int a = Nearest(tris, link.startPosition, 1f), b = Nearest(tris, link.endPosition, 1f);
                if (a < 0 || b < 0) continue;
                neighbours[a].Add(b); if (link.bidirectional) neighbours[b].Add(a);
            }
            var cost = new Dictionary<int, float> { [start] = 0 }; var prev = new Dictionary<int, int>(); var open = new SortedSet<(float, int)> { (0, start) };
            while (open.Count > 0)
            {
                var (_, cur) = open.Min; open.Remove(open.Min);
                if (cur == end) break;
                foreach (var n in neighbours[cur])
                {
                    float c = cost[cur] + Vector3.Distance(tris[cur].Center, tris[n].Center);
                    if (cost.TryGetValue(n, out float old) && old <= c) continue;
                    if (cost.ContainsKey(n)) open.Remove((old + Vector3.Distance(tris[n].Center, to), n));
                    cost[n] = c; prev[n] = cur; open.Add((c + Vector3.Distance(tris[n].Center, to), n));
                }
            }
            var s0 = Closest(from, tris[start].a, tris[start].b, tris[start].c);
            if (!cost.ContainsKey(end))
            {
                // Partial: to the reached triangle nearest the target.
                int best = cost.Keys.OrderBy(k => Vector3.Distance(tris[k].Center, to)).First();
                path.points = Corners(tris, prev, start, best, s0, tris[best].Center); path.status = NavMeshPathStatus.PathPartial; return true;
            }
            path.points = Corners(tris, prev, start, end, s0, Closest(to, tris[end].a, tris[end].b, tris[end].c));
            path.status = NavMeshPathStatus.PathComplete; return true;
        }
        /// <summary>
        /// Corners are the centres of every triangle crossed between the two end points, so the
        /// path zigzags; Unity straightens its path so that inner corners lie on mesh edge
        /// vertices.
        /// </summary>
        static Vector3[] Corners(List<Tri> tris, Dictionary<int, int> prev, int start, int end, Vector3 s, Vector3 e)
        {
            var list = new List<Vector3> { e };
            for (int k = end; k != start; k = prev[k]) if (k != end) list.Add(tris[k].Center);
            list.Add(s); list.Reverse(); return list.ToArray();
        }
        // Whether two triangles overlap or touch in XZ where their heights differ by less than 0.5 m.
        static bool Touch(Tri p, Tri q)
        {
            foreach (var v in new[] { p.a, p.b, p.c, (p.a + p.b) * .5f, (p.b + p.c) * .5f, (p.c + p.a) * .5f })
            { var c = Closest(v, q.a, q.b, q.c); if (new Vector2(c.x - v.x, c.z - v.z).magnitude < .02f && Mathf.Abs(c.y - v.y) < .5f) return true; }
            foreach (var v in new[] { q.a, q.b, q.c, (q.a + q.b) * .5f, (q.b + q.c) * .5f, (q.c + q.a) * .5f })
            { var c = Closest(v, p.a, p.b, p.c); if (new Vector2(c.x - v.x, c.z - v.z).magnitude < .02f && Mathf.Abs(c.y - v.y) < .5f) return true; }
            return false;
        }
        static Vector3 Round(Vector3 v) => new Vector3((float)Math.Round(v.x, 3), (float)Math.Round(v.y, 3), (float)Math.Round(v.z, 3));
        static int Nearest(List<Tri> tris, Vector3 p, float max = 2f)
        {
            int best = -1; float bd = max;
            for (int i = 0; i < tris.Count; i++) { float d = Vector3.Distance(p, Closest(p, tris[i].a, tris[i].b, tris[i].c)); if (d <= bd) { bd = d; best = i; } }
            return best;
        }

        public static bool Raycast(Vector3 from, Vector3 to, out NavMeshHit hit, int areaMask) => Walk(from, to, out hit, 0, areaMask);
        public static bool Raycast(Vector3 from, Vector3 to, out NavMeshHit hit, NavMeshQueryFilter filter) => Walk(from, to, out hit, filter.agentTypeID, filter.areaMask);
        /// <summary>Walks the line in short steps; true (a hit) where it leaves the mesh, with the last point on it.</summary>
        static bool Walk(Vector3 from, Vector3 to, out NavMeshHit hit, int agent, int mask)
        {
            hit = default;
            if (!Sample(from, out var start, 1f, agent, mask)) { hit.position = from; hit.hit = true; return true; }
            var last = start.position; float length = Vector3.Distance(new Vector3(from.x, 0, from.z), new Vector3(to.x, 0, to.z)); int steps = Math.Max(1, (int)Math.Ceiling(length / .1f));
            for (int i = 1; i <= steps; i++)
            {
                var p = Vector3.LerpUnclamped(start.position, to, i / (float)steps);
                // The hit normal here points from the target back toward the start; in Unity it is
                // the normal of the mesh boundary that the ray reached.
                if (!Sample(p, out var on, .5f, agent, mask) || new Vector2(on.position.x - p.x, on.position.z - p.z).magnitude > .05f)
                { hit = new NavMeshHit { position = last, distance = Vector3.Distance(start.position, last), hit = true, normal = (start.position - to).normalized, mask = start.mask }; return true; }
                last = on.position;
            }
            hit = new NavMeshHit { position = last, distance = Vector3.Distance(start.position, last), mask = start.mask };
            return false;
        }

        internal static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap); if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp); if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2; if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp); if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6; if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4; if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1f / (va + vb + vc); return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    public static class NavMeshBuilder
    {
        static readonly Dictionary<NavMeshData, AsyncOperation> running = new Dictionary<NavMeshData, AsyncOperation>();
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings s, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            var copy = sources.ToList();
            var op = new AsyncOperation(() => { running.Remove(data); if (data) Fill(data, s, copy, bounds); }, 2);
            running[data] = op; return op;
        }
        public static void Cancel(NavMeshData data) { if (running.TryGetValue(data, out var op)) { op.complete = null; running.Remove(data); } }

        /// <summary>Takes the walkable triangles (slope within the settings) of the mesh sources inside the bounds.</summary>
        static void Fill(NavMeshData data, NavMeshBuildSettings s, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            var v = new List<Vector3>(); var idx = new List<int>(); var areas = new List<int>();
            // Only the slope setting is used here; agent radius, height, climb, region area and
            // voxel size are ignored and triangles are copied as they are, while Unity's bake
            // shrinks the walkable area by the agent radius.
            float minUp = Mathf.Cos((s.agentSlope > 0 ? s.agentSlope : 45f) * Mathf.Deg2Rad) - 1e-4f;
            var inv = Matrix4x4.TRS(data.position, data.rotation, Vector3.one).inverse;
            foreach (var src in sources)
            {
                // Only mesh sources are baked here; Unity also bakes terrain, box, sphere and
                // capsule sources and applies modifier boxes.
                if (src.shape != NavMeshBuildSourceShape.Mesh || !(src.sourceObject is Mesh mesh) || !mesh) continue;
                var pts = mesh.vertices.Select(p => src.transform.MultiplyPoint3x4(p)).ToArray();
                for (int m = 0; m < mesh.subMeshCount; m++)
                {
                    var t = mesh.GetTriangles(m);
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        Vector3 a = pts[t[i]], b = pts[t[i + 1]], c = pts[t[i + 2]];
                        var n = Vector3.Cross(b - a, c - a).normalized; if (Mathf.Abs(n.y) < minUp) continue;
                        if (!bounds.Contains((a + b + c) / 3f)) continue;
                        foreach (var p in new[] { a, b, c }) { idx.Add(v.Count); v.Add(inv.MultiplyPoint3x4(p)); }
                        areas.Add(src.area);
                    }
                }
            }
            data.SetTriangles(v.ToArray(), idx.ToArray(), areas.ToArray());
            data.sourceBounds = bounds;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 target;
        NavMeshPath current = new NavMeshPath();
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = -1;
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public bool isStopped { get; set; }
        /// <summary>
        /// Velocity is only a stored value, and nothing here moves the agent along its path,
        /// whereas Unity's agent steers and moves its own transform each frame.
        /// </summary>
        public Vector3 velocity { get; set; }
        /// <summary>
        /// This is always false because SetDestination finds the path at once; in Unity the path
        /// can take several frames, and this reports that.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath { get; private set; }
        public NavMeshPathStatus pathStatus => current.status;
        public NavMeshPath path { get => current; set => SetPath(value); }
        public Vector3 destination { get => hasPath ? target : transform.position; set => SetDestination(value); }
        public Vector3 nextPosition { get => transform.position; set { if (isOnNavMesh) transform.position = value; } }
        int corner = 1;
        /// <summary>The next corner of the path not yet reached; corners within 15 cm count as reached.</summary>
        public Vector3 steeringTarget
        {
            get
            {
                if (!hasPath || current.points.Length < 2) return transform.position;
                var p = transform.position;
                while (corner < current.points.Length - 1 && new Vector2(current.points[corner].x - p.x, current.points[corner].z - p.z).magnitude < .15f) corner++;
                return current.points[Mathf.Min(corner, current.points.Length - 1)];
            }
        }
        /// <summary>On the mesh while active and enabled with navigation of its type under it.</summary>
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, Mathf.Max(.1f, height * .5f), new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = -1 });
        public bool SetDestination(Vector3 p)
        {
            if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            var path = new NavMeshPath();
            if (!NavMesh.FindPath(transform.position, p, agentTypeID, areaMask, path)) return false;
            current = path; target = path.points[path.points.Length - 1]; hasPath = true; corner = 1; return true;
        }
        public bool SetPath(NavMeshPath p) { if (!isOnNavMesh || p == null || p.points.Length == 0) return false; current = p; target = p.points[p.points.Length - 1]; hasPath = true; corner = 1; return true; }
        public void ResetPath() { hasPath = false; current = new NavMeshPath(); }
        public bool Warp(Vector3 p)
        {
            if (!isActiveAndEnabled || !NavMesh.SamplePosition(p, out var hit, Mathf.Max(.1f, height * .5f), new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = -1 })) return false;
            transform.position = hit.position; ResetPath(); return true;
        }
        public bool CalculatePath(Vector3 p, NavMeshPath path) => isOnNavMesh && NavMesh.FindPath(transform.position, p, agentTypeID, areaMask, path);
        /// <summary>
        /// This adds the offset unchecked whenever the agent is on the mesh; Unity keeps the move
        /// on the navigation mesh.
        /// </summary>
        public void Move(Vector3 offset) { if (isOnNavMesh) transform.position += offset; }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// Obstacles only store their settings here and change no path or triangle, unlike Unity,
        /// where they block agents and can carve holes in the mesh.
        /// </summary>
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }
}
