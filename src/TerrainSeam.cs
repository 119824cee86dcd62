/*
 * Cuts scene geometry along a plane. Validate checks that the mesh tiles a cut will touch can be
 * read and hold only triangles. Trim hides the tiles behind the plane, clips or copies the rest
 * through Cut, reshapes them with the GroundJoin, gives each one a matching MeshCollider and
 * punches holes into copies of the terrain collider data. Cut clips triangles by their world-space
 * signed distance and shares one new vertex per crossed edge. HingedGate reuses Cut to split a
 * rebuilt gate mesh into frame pieces and two door leaves, then swings the leaves a few degrees
 * per frame and undoes any step that pushes further into a player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OpenCierzo {
internal static class TerrainSeam {
  // Ensures every tile the cut will touch has a readable, unbatched triangle mesh.
  internal static void Validate(Transform terrain, Vector3 point, Vector3 normal, GroundJoin blend) {
    foreach (var filter in terrain.GetComponentsInChildren<MeshFilter>(true)) {
      var renderer = filter.GetComponent<MeshRenderer>();
      if (!renderer || !filter.sharedMesh) continue;
      // A tile is checked by the same test Trim uses to decide whether it will clip the tile (side
      // 0) or reshape it through the blend. Running Validate first makes a bad tile throw before
      // any tile has changed.
      if (Side(renderer.bounds, point, normal) == 0 || blend.Intersects(renderer.bounds)) {
        if (renderer.isPartOfStaticBatch || !filter.sharedMesh.isReadable)
          throw new InvalidOperationException("Cannot trim this terrain tile yet: "
            + filter.name + (renderer.isPartOfStaticBatch ? " (combined mesh)" : " (unreadable mesh)"));
        for (int submesh = 0; submesh < filter.sharedMesh.subMeshCount; submesh++)
          if (filter.sharedMesh.GetTopology(submesh) != MeshTopology.Triangles)
            throw new InvalidOperationException("Unexpected terrain topology: " + filter.name);
      }
    }
  }

  /// <summary>
  /// Tests a box against the plane. The radius is the box extents projected onto the normal, so 1
  /// means wholly in front, -1 wholly behind, and 0 straddling. For example, extents (1,2,1) with
  /// normal (0,1,0) give a radius of 2: a centre distance of 3 returns 1 and 1.5 returns 0.
  /// Distance and radius scale together, so the sign holds even if the normal is not unit length.
  /// </summary>
  internal static int Side(Bounds bounds, Vector3 point, Vector3 normal) {
    float distance = Vector3.Dot(bounds.center - point, normal);
    Vector3 e = bounds.extents;
    float radius = Mathf.Abs(normal.x) * e.x + Mathf.Abs(normal.y) * e.y + Mathf.Abs(normal.z) * e.z;
    return distance > radius ? 1 : distance < -radius ? -1 : 0;
  }

  // Hides mesh tiles lying wholly behind the plane, and clips or copies tiles
  // straddling it or touching the blend area, giving each a matching MeshCollider.
  internal static int Trim(Transform terrain, Vector3 point, Vector3 keepNormal,
      Action<MonoBehaviour> quarantine, GroundJoin blend) {
    int changed = 0;
    foreach (var filter in terrain.GetComponentsInChildren<MeshFilter>(true)) {
      var renderer = filter.GetComponent<MeshRenderer>();
      if (!renderer || !filter.sharedMesh) continue;
      int side = Side(renderer.bounds, point, keepNormal);
      // Tiles wholly in front and clear of the blend area are left untouched and not counted.
      if (side > 0 && !blend.Intersects(renderer.bounds)) continue;
      var live = filter.GetComponent<TerrainMeshRenderControl>();
      // Tiles behind the plane only lose their renderer. Their collider is left as it is, and
      // their live control is handed to the quarantine callback.
      if (side < 0) {
        if (live) quarantine(live);
        renderer.enabled = false;
        changed++;
      } else {
        // The pre-cut mesh is kept so that LiveTerrainSeam can be given both the old and the new
        // mesh.
        var originalMesh = filter.sharedMesh;
        // Straddling tiles are clipped. Tiles in front that touch the blend get a plain copy, so
        // Deform on the next line edits that copy and not the shared asset.
        filter.sharedMesh = side == 0
          ? Cut(filter.sharedMesh, filter.transform, point, keepNormal, blend)
          : OwnedAssets.Keep(UnityEngine.Object.Instantiate(filter.sharedMesh));
        blend.Deform(filter.sharedMesh, filter.transform);
        var collider = filter.GetComponent<MeshCollider>();
        if (!collider) collider = filter.gameObject.AddComponent<MeshCollider>();
        collider.sharedMesh = filter.sharedMesh;
        // The collider mirrors the renderer, so a tile hidden earlier stays without collision.
        collider.enabled = renderer.enabled;
        if (live) LiveTerrainSeam.Register(
          live, point, keepNormal, blend, side == 0, originalMesh, filter.sharedMesh, collider);
        changed++;
      }
    }

    // Copy each terrain collider's data, including inactive ones, and punch
    // holes behind the plane and wherever the blend supplies its own ground.
    foreach (var collider in terrain.GetComponentsInChildren<TerrainCollider>(true)) {
      var source = collider.terrainData;
      if (!source) continue;
      var data = OwnedAssets.Keep(UnityEngine.Object.Instantiate(source));
      data.name = "OpenCierzo_TrimmedGround";
      // The hole mask is square, resolution by resolution. GetHoles returns it indexed [y, x], and
      // false marks a hole.
      int resolution = data.holesResolution;
      if (resolution <= 0)
        throw new InvalidOperationException("Terrain collision has no editable hole mask.");
      var holes = data.GetHoles(0, 0, resolution, resolution);
      Vector3 size = data.size;
      // The scene name check only selects the flag passed to blend.Height.
      var blind = collider.gameObject.scene.name == "CierzoNewTerrain";
      // Half the mean cell size. With a size of 1000 by 1000 and a resolution of 1000 it is 1, so
      // cells whose centre lies less than 1 unit in front of the plane are also holed. This
      // overlaps the clipped mesh edge.
      float tolerance = (size.x + size.z) / resolution * 0.5f;
      for (int y = 0; y < resolution; y++)
        for (int x = 0; x < resolution; x++) {
          // Each cell is sampled at its centre at local height 0, so the terrain's own heights
          // play no part in the test.
          var world = collider.transform.TransformPoint(new Vector3(
            (x + 0.5f) * size.x / resolution, 0f, (y + 0.5f) * size.z / resolution));
          if (Vector3.Dot(world - point, keepNormal) < tolerance
              || blend.Height(world, blind, out _))
            holes[y, x] = false;
        }
      data.SetHoles(0, 0, holes);
      // The same copied data goes to the collider and to any Terrain beside it, so what is drawn
      // and what collides agree.
      collider.terrainData = data;
      var terrainComponent = collider.GetComponent<Terrain>();
      if (terrainComponent) terrainComponent.terrainData = data;
    }
    return changed;
  }

  internal static Mesh Cut(Mesh source, Transform transform, Vector3 point, Vector3 normal,
      GroundJoin blend = null) {
    // Every attribute is copied into a list so that intersection vertices can be appended after
    // the original ones. Original indices stay valid.
    var v = new List<Vector3>(source.vertices);
    var n = new List<Vector3>(source.normals);
    var t = new List<Vector4>(source.tangents);
    var c = new List<Color>(source.colors);
    var uvs = new List<Vector4>[8];
    // All eight UV channels are read as Vector4, so both 2- and 4-component UVs survive the cut.
    for (int i = 0; i < 8; i++) { uvs[i] = new List<Vector4>(); source.GetUVs(i, uvs[i]); }
    int old = v.Count;
    var distance = new List<float>(old);
    // Distances are taken in world space, so point and normal must be world-space values.
    for (int i = 0; i < old; i++)
      distance.Add(Vector3.Dot(transform.TransformPoint(v[i]) - point, normal));
    var edges = new Dictionary<long, int>();
    // Appends a vertex at fraction f from a toward b and blends each attribute that the source
    // mesh has. Normals are renormalised after the blend.
    Func<int, int, float, int> append = (a, b, f) => {
      int id = v.Count; v.Add(Vector3.LerpUnclamped(v[a], v[b], f));
      if (n.Count > 0) n.Add(Vector3.LerpUnclamped(n[a], n[b], f).normalized);
      if (t.Count > 0) t.Add(Vector4.LerpUnclamped(t[a], t[b], f));
      if (c.Count > 0) c.Add(Color.LerpUnclamped(c[a], c[b], f));
      for (int i = 0; i < 8; i++)
        if (uvs[i].Count > 0) uvs[i].Add(Vector4.LerpUnclamped(uvs[i][a], uvs[i][b], f));
      return id;
    };
    Func<int, int, float, int> cross = (a, b, f) => {
      // The key orders the pair, so edges (7,3) and (3,7) map to the same key (3 << 32 | 7).
      // Neighbouring triangles therefore share one cut vertex and no crack opens. On a cache hit
      // the stored vertex is returned and the f passed in is ignored.
      long key = ((long)Math.Min(a,b) << 32) | (uint)Math.Max(a,b);
      if (edges.TryGetValue(key, out var existing)) return existing;
      existing = append(a, b, f);
      edges[key] = existing;
      return existing;
    };
    var submeshes = new List<int>[source.subMeshCount];
    for (int m = 0; m < submeshes.Length; m++) {
      submeshes[m] = new List<int>();
      var tri = source.GetTriangles(m);
      for (int i = 0; i < tri.Length; i += 3)
        TriangleClipper.Clip(distance, tri[i], tri[i+1], tri[i+2], cross, submeshes[m]);
      // With a blend, each kept triangle whose edge lies within 0.002 of the plane has that edge
      // split at the fractions from SeamIntervals. It is then fanned to the opposite corner. For
      // example, fractions {0.25, 0.5} turn (a, b, o) into (a, p1, o), (p1, p2, o) and (p2, b, o),
      // which keeps the winding. Only the first such edge of a triangle is split.
      if (blend != null) {
        var expanded = new List<int>();
        for (int i = 0; i < submeshes[m].Count; i += 3) {
          var corners = new[] { submeshes[m][i], submeshes[m][i+1], submeshes[m][i+2] };
          bool sampled = false;
          for (int e = 0; e < 3; e++) {
            int a = corners[e], b = corners[(e + 1) % 3], outside = corners[(e + 2) % 3];
            var wa = transform.TransformPoint(v[a]);
            var wb = transform.TransformPoint(v[b]);
            if (Mathf.Abs(Vector3.Dot(wa - point, normal)) > 0.002f
                || Mathf.Abs(Vector3.Dot(wb - point, normal)) > 0.002f) continue;
            float ta = blend.Lateral(wa), tb = blend.Lateral(wb);
            var fractions = SeamIntervals.Fractions(ta, tb);
            int previous = a;
            foreach (float f in fractions) {
              int current = append(a, b, f);
              expanded.Add(previous); expanded.Add(current); expanded.Add(outside);
              previous = current;
            }
            expanded.Add(previous); expanded.Add(b); expanded.Add(outside);
            sampled = true;
            break;
          }
          if (sampled) continue;
          expanded.AddRange(corners);
        }
        submeshes[m] = expanded;
      }
    }
    var mesh = OwnedAssets.Keep(new Mesh()); mesh.name = "OpenCierzo_Trimmed_" + source.name;
    // 32-bit indices let the appended vertices push the count past 65535.
    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
    mesh.SetVertices(v);
    if (n.Count > 0) mesh.SetNormals(n);
    if (t.Count > 0) mesh.SetTangents(t);
    if (c.Count > 0) mesh.SetColors(c);
    for (int i = 0; i < 8; i++) if (uvs[i].Count > 0) mesh.SetUVs(i, uvs[i]);
    mesh.subMeshCount = submeshes.Length;
    // Bounds are not computed here. The loop below uses only the vertices that are still
    // referenced, so dropped vertices behind the plane don't enlarge them. With no triangles left
    // the bounds stay empty at the origin.
    for (int m = 0; m < submeshes.Length; m++) mesh.SetTriangles(submeshes[m], m, false);
    if (n.Count == 0) mesh.RecalculateNormals();
    bool first = true; Bounds bounds = new Bounds();
    foreach (var indices in submeshes) foreach (int i in indices) {
      if (first) { bounds = new Bounds(v[i], Vector3.zero); first = false; }
      else bounds.Encapsulate(v[i]);
    }
    mesh.bounds = bounds;
    return mesh;
  }
}

// Splits the original gate model into a fixed frame and two door leaves that
// swing on their own hinge objects, and hides the original LOD models.
internal sealed class HingedGate {
  /// <summary>
  /// Gate-local x of the two hinge lines and height of the top of the opening, which is where the
  /// model is sliced.
  /// </summary>
  const float HalfWidth = 2.55f, Top = 3.82f;
  readonly Transform left, right;
  BoxCollider leftPanel, rightPanel;
  float angle; bool open, blocked;
  internal readonly Vector3 Position;

  internal HingedGate(Transform gate) {
    Position = gate.position;
    var original = gate.Find("mdl_env_buildingWoodWallGateA_LOD0");
    if (!original) throw new InvalidOperationException("Missing original gate model.");
    var material = original.GetComponent<MeshRenderer>();
    // Exactly four materials are required, to match the four submeshes built below.
    if (!material || material.sharedMaterials.Length != 4)
      throw new InvalidOperationException("Unexpected gate materials.");

    // Each record holds 14 world-space floats: position, normal, tangent xyz, tangent w, uv and a
    // second UV set. They are converted into gate-local space below.
    var record = GateData.Load(Application.dataPath);
    int count = record.Vertices.Count;
    var v = new Vector3[count]; var n = new Vector3[count];
    var tan = new Vector4[count]; var uv = new Vector2[count];
    var uv2 = new List<Vector2>();
    for (int i = 0; i < count; i++) {
      var vv = record.Vertices[i];
      v[i] = gate.InverseTransformPoint(new Vector3(vv[0], vv[1], vv[2]));
      n[i] = gate.InverseTransformDirection(new Vector3(vv[3], vv[4], vv[5])).normalized;
      var tangent = gate.InverseTransformDirection(new Vector3(vv[6], vv[7], vv[8]));
      tan[i] = new Vector4(tangent.x, tangent.y, tangent.z, vv[9]);
      uv[i] = new Vector2(vv[10], vv[11]);
      uv2.Add(new Vector2(vv[12], vv[13]));
    }
    var mesh = OwnedAssets.Keep(new Mesh()); mesh.name = "OpenCierzo_LocalGate";
    mesh.vertices = v; mesh.normals = n; mesh.tangents = tan; mesh.uv = uv; mesh.SetUVs(2, uv2);
    mesh.subMeshCount = 4;
    for (int i = 0; i < 4; i++) mesh.SetTriangles(record.Triangles[i], i);
    mesh.RecalculateBounds();

    // Cut keeps the side the normal points to. l keeps x greater than -HalfWidth, lr also keeps x
    // less than HalfWidth, and lrt also keeps y below Top. That leaves the door opening.
    var l = Slice(mesh, gate, new Vector3(-HalfWidth, 0, 0), Vector3.right);
    var lr = Slice(l, gate, new Vector3(HalfWidth, 0, 0), Vector3.left);
    UnityEngine.Object.Destroy(l);
    var lrt = Slice(lr, gate, new Vector3(0, Top, 0), Vector3.down);
    // The frame pieces are the parts outside the opening: left of it, right of it, and above Top
    // within its width. All three get mesh collision.
    Piece("GateFrameLeft", Slice(mesh, gate, new Vector3(-HalfWidth, 0, 0), Vector3.left), gate, material, true);
    Piece("GateFrameRight", Slice(mesh, gate, new Vector3(HalfWidth, 0, 0), Vector3.right), gate, material, true);
    Piece("GateFrameTop", Slice(lr, gate, new Vector3(0, Top, 0), Vector3.up), gate, material, true);
    // The opening is split at x = 0 into the two leaves, each hung from the hinge on its own side.
    left = Door("LeftDoor", Slice(lrt, gate, Vector3.zero, Vector3.left), -HalfWidth, gate, material);
    right = Door("RightDoor", Slice(lrt, gate, Vector3.zero, Vector3.right), HalfWidth, gate, material);
    leftPanel = left.GetComponentInChildren<BoxCollider>();
    rightPanel = right.GetComponentInChildren<BoxCollider>();

    foreach (var lod in gate.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
    foreach (Transform child in gate)
      if (child.name.StartsWith("mdl_env_buildingWoodWallGateA_LOD", StringComparison.Ordinal)) {
        foreach (var renderer in child.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var collider in child.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
      }
    // Slices already handed to Piece or Door stay alive, and only the intermediate meshes are
    // destroyed.
    UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(lr); UnityEngine.Object.Destroy(lrt);
  }
  static Mesh Slice(Mesh mesh, Transform space, Vector3 localPoint, Vector3 localNormal) {
    // Turns the gate-local plane into world space, because Cut measures distances in world space.
    return TerrainSeam.Cut(mesh, space, space.TransformPoint(localPoint),
      space.TransformDirection(localNormal));
  }

  static GameObject Piece(string name, Mesh mesh, Transform parent, MeshRenderer source, bool collision) {
    var go = new GameObject("OpenCierzo_" + name); go.layer = source.gameObject.layer;
    go.transform.SetParent(parent, false);
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    var r = go.AddComponent<MeshRenderer>();
    r.sharedMaterials = source.sharedMaterials;
    r.shadowCastingMode = source.shadowCastingMode;
    r.receiveShadows = source.receiveShadows;
    if (collision) go.AddComponent<MeshCollider>().sharedMesh = mesh;
    return go;
  }

  /// <summary>
  /// The hinge sits at the outer edge, and the panel is offset back by -x so the mesh keeps its
  /// gate-local position. Rotating the hinge then swings the leaf about that edge.
  /// </summary>
  static Transform Door(string name, Mesh mesh, float x, Transform gate, MeshRenderer source) {
    DoubleSided(mesh);
    var hinge = new GameObject("OpenCierzo_" + name + "Hinge");
    hinge.transform.SetParent(gate, false);
    hinge.transform.localPosition = new Vector3(x, 0, 0);
    var panel = Piece(name, mesh, hinge.transform, source, false);
    panel.transform.localPosition = new Vector3(-x, 0, 0);
    DoorEdges.Add(panel.transform, mesh, source);
    var collider = panel.AddComponent<BoxCollider>();
    // The box is built from the bounds left after DoubleSided, which keeps them unchanged.
    collider.center = mesh.bounds.center; collider.size = mesh.bounds.size;
    return hinge.transform;
  }

  internal string Prompt { get { return open ? (blocked ? "Close Gate (Blocked)" : "Close Gate") : (blocked ? "Open Gate (Blocked)" : "Open Gate"); } }
  internal void Toggle() { SetOpen(!open); }
  internal void SetOpen(bool value) { open = value; blocked = false; }
  internal bool IsOpen { get { return open; } }
  internal void Restore(bool value) {
    // Snaps straight to 100 or 0 degrees without any blocking check. SyncTransforms makes physics
    // see the new rotation at once.
    open = value; blocked = false; angle = open ? 100f : 0f;
    left.localRotation = Quaternion.Euler(0, angle, 0);
    right.localRotation = Quaternion.Euler(0, -angle, 0);
    Physics.SyncTransforms();
  }

  internal void Update(Vector3 player) { Update(new[] { player }); }
  internal void Update(IEnumerable<Vector3> players) {
    var playerArray = players.ToArray();
    float target = open ? 100f : 0f;
    // Moves at 60 degrees per second, with a frame capped at 0.05 s, so at most 3 degrees per
    // step. Fully opening takes about 1.7 s. Unscaled time keeps the leaves moving when the time
    // scale changes.
    float next = Mathf.MoveTowards(angle, target, Mathf.Min(Time.unscaledDeltaTime, 0.05f) * 60f);
    if (next == angle) return;
    var beforeLeft = playerArray.Select(p => Penetration(leftPanel, p)).ToArray();
    var beforeRight = playerArray.Select(p => Penetration(rightPanel, p)).ToArray();
    left.localRotation = Quaternion.Euler(0, next, 0);
    right.localRotation = Quaternion.Euler(0, -next, 0);
    // Only refuse movement it can newly create. If place/save restoration starts
    // a local player already inside a leaf, the next step away remains available.
    if (playerArray.Where((p, i) =>
        Penetration(leftPanel, p) > Math.Max(0, beforeLeft[i]) + 0.0001f
        || Penetration(rightPanel, p) > Math.Max(0, beforeRight[i]) + 0.0001f).Any()) {
      // The step is undone and angle is unchanged, so the same move is tried again next frame.
      // blocked stays set until a step succeeds or SetOpen is called.
      left.localRotation = Quaternion.Euler(0, angle, 0);
      right.localRotation = Quaternion.Euler(0, -angle, 0);
      blocked = true;
      return;
    }
    blocked = false; angle = next;
    Physics.SyncTransforms();
  }

  /// <summary>
  /// Measures from a point 0.85 above the feet. The margins (0.32 horizontally, 0.8 vertically) are
  /// divided by the scale so they stay in world units. A positive result is the shallowest overlap
  /// on any axis. For example, a half size x of 0.1 with point.x at 0.3 gives 0.12.
  /// </summary>
  static float Penetration(BoxCollider panel, Vector3 feet) {
    var point = panel.transform.InverseTransformPoint(feet + Vector3.up * 0.85f) - panel.center;
    var s = panel.size * 0.5f;
    var scale = panel.transform.lossyScale;
    return Mathf.Min(s.x + 0.32f / Mathf.Abs(scale.x) - Mathf.Abs(point.x),
           Mathf.Min(s.z + 0.32f / Mathf.Abs(scale.z) - Mathf.Abs(point.z),
                     s.y + 0.8f / Mathf.Abs(scale.y) - Mathf.Abs(point.y)));
  }

  /// <summary>
  /// Adds a back face for each triangle: copied vertices with flipped normals and flipped tangent
  /// w, and indices with the second and third corners swapped. Vertices are set before triangles so
  /// the new indices are valid. The saved bounds are restored at the end.
  /// </summary>
  static void DoubleSided(Mesh mesh) {
    var v = mesh.vertices; var n = mesh.normals; var tan = mesh.tangents; int count = v.Length;
    var ev = new Vector3[count * 2]; var en = new Vector3[count * 2];
    var et = new Vector4[count * 2];
    for (int i = 0; i < count; i++) {
      ev[i] = v[i]; ev[i + count] = v[i];
      en[i] = n[i]; en[i + count] = -n[i]; et[i] = tan[i];
      et[i + count] = tan[i]; et[i + count].w = -et[i + count].w;
    }
    var uvs = new List<Vector4>[8];
    for (int i = 0; i < 8; i++) { uvs[i] = new List<Vector4>(); mesh.GetUVs(i, uvs[i]);
      if (uvs[i].Count > 0) uvs[i].AddRange(uvs[i].ToArray()); }
    var submeshes = new int[mesh.subMeshCount][];
    for (int m = 0; m < submeshes.Length; m++) {
      var original = mesh.GetTriangles(m);
      var expanded = new int[original.Length * 2];
      Array.Copy(original, expanded, original.Length);
      for (int i = 0; i < original.Length; i += 3) {
        expanded[original.Length + i] = original[i] + count;
        expanded[original.Length + i + 1] = original[i + 2] + count;
        expanded[original.Length + i + 2] = original[i + 1] + count;
      }
      submeshes[m] = expanded;
    }
    var bounds = mesh.bounds;
    mesh.vertices = ev; mesh.normals = en; mesh.tangents = et;
    for (int i = 0; i < 8; i++) if (uvs[i].Count > 0) mesh.SetUVs(i, uvs[i]);
    for (int m = 0; m < submeshes.Length; m++) mesh.SetTriangles(submeshes[m], m, false);
    mesh.bounds = bounds;
  }
}
}
