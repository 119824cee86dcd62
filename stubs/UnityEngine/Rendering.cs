// Stand-in for the engine assembly UnityEngine: meshes, textures, terrain data and the rendering,
// light, audio, animation and particle components as plain state holders. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Engine imitations of meshes, textures, materials, terrain data and the renderer, light,
    /// camera, audio, animation, particle and rigidbody components. Each one holds and returns
    /// state, and bounds are worked out from the stored geometry and transforms. Nothing is
    /// rendered, played or simulated.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector4[] tan = new Vector4[0];
        Color[] col = new Color[0];
        readonly List<Vector4>[] uvs = Enumerable.Range(0, 8).Select(_ => new List<Vector4>()).ToArray();
        List<int[]> subs = new List<int[]> { new int[0] };
        List<MeshTopology> topology = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { isReadable = true; }
        public bool isReadable { get; set; }
        public int blendShapeCount { get; set; }
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) { subs.Add(new int[0]); topology.Add(MeshTopology.Triangles); } if (subs.Count > value) { subs.RemoveRange(value, subs.Count - value); topology.RemoveRange(value, topology.Count - value); } }
        }
        public Vector3[] vertices { get => (Vector3[])v.Clone(); set { v = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])tan.Clone(); set => tan = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Color[] colors { get => (Color[])col.Clone(); set => col = (Color[])(value ?? new Color[0]).Clone(); }
        public Vector2[] uv { get => uvs[0].Select(x => (Vector2)x).ToArray(); set => SetUVs(0, (value ?? new Vector2[0]).Select(x => (Vector4)x).ToList()); }
        public Vector2[] uv2 { get => uvs[1].Select(x => (Vector2)x).ToArray(); set => SetUVs(1, (value ?? new Vector2[0]).Select(x => (Vector4)x).ToList()); }
        public int[] triangles
        {
            get => subs.Where((s, i) => topology[i] == MeshTopology.Triangles).SelectMany(s => s).ToArray();
            // Unity rejects triangle indices that point past the vertex count, but this setter
            // stores any indices without a check.
            set { subs = new List<int[]> { (int[])value.Clone() }; topology = new List<MeshTopology> { MeshTopology.Triangles }; RecalculateBounds(); }
        }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();
        public void SetTangents(List<Vector4> list) => tangents = list.ToArray();
        public void SetColors(List<Color> list) => colors = list.ToArray();
        public void GetUVs(int channel, List<Vector4> list) { list.Clear(); list.AddRange(uvs[channel]); }
        public void GetUVs(int channel, List<Vector2> list) { list.Clear(); list.AddRange(uvs[channel].Select(x => (Vector2)x)); }
        public void SetUVs(int channel, List<Vector4> list) { uvs[channel].Clear(); uvs[channel].AddRange(list); }
        public void SetUVs(int channel, List<Vector2> list) { uvs[channel].Clear(); uvs[channel].AddRange(list.Select(x => (Vector4)x)); }
        public void SetUVs(int channel, List<Vector3> list) { uvs[channel].Clear(); uvs[channel].AddRange(list.Select(x => (Vector4)x)); }
        public void SetUVs(int channel, Vector2[] list) => SetUVs(channel, list.ToList());
        public MeshTopology GetTopology(int submesh) => topology[submesh];
        public int[] GetTriangles(int submesh) => topology[submesh] == MeshTopology.Triangles ? (int[])subs[submesh].Clone() : new int[0];
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            foreach (var i in tris) if (i < 0 || i >= v.Length) throw new ArgumentException("Mesh.SetTriangles: index out of bounds");
            subs[submesh] = (int[])tris.Clone(); topology[submesh] = MeshTopology.Triangles;
            if (calculateBounds) RecalculateBounds();
        }
        public void Clear() { v = new Vector3[0]; n = new Vector3[0]; tan = new Vector4[0]; col = new Color[0]; foreach (var u in uvs) u.Clear(); subs = new List<int[]> { new int[0] }; topology = new List<MeshTopology> { MeshTopology.Triangles }; bounds = default; }
        public void RecalculateBounds()
        {
            var used = subs.SelectMany(s => s).Distinct().ToArray();
            if (used.Length == 0) { bounds = default; return; }
            var b = new Bounds(v[used[0]], Vector3.zero); foreach (var i in used) b.Encapsulate(v[i]); bounds = b;
        }
        public void RecalculateNormals()
        {
            var acc = new Vector3[v.Length];
            for (int s = 0; s < subs.Count; s++)
            {
                if (topology[s] != MeshTopology.Triangles) continue;
                var t = subs[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                    acc[t[i]] += f; acc[t[i + 1]] += f; acc[t[i + 2]] += f;
                }
            }
            n = acc.Select(x => x.normalized).ToArray();
        }
        /// <summary>
        /// Unity derives tangents from the normals and UV channel 0. This stub ignores UVs: each
        /// tangent is the up vector crossed with the normal, or right where that cross product is
        /// near zero, and w is always 1.
        /// </summary>
        public void RecalculateTangents()
        {
            var dir = n.Length == v.Length ? n : new Vector3[v.Length];
            tan = dir.Select(x => { var t = Vector3.Cross(Vector3.up, x); if (t.sqrMagnitude < 1e-8f) t = Vector3.right; t = t.normalized; return new Vector4(t.x, t.y, t.z, 1f); }).ToArray();
        }
        internal override Object CopyAsset()
        {
            var copy = new Mesh { v = (Vector3[])v.Clone(), n = (Vector3[])n.Clone(), tan = (Vector4[])tan.Clone(), col = (Color[])col.Clone(), subs = subs.Select(s => (int[])s.Clone()).ToList(), topology = topology.ToList(), bounds = bounds, indexFormat = indexFormat, isReadable = isReadable };
            for (int i = 0; i < 8; i++) copy.uvs[i].AddRange(uvs[i]);
            return copy;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored here, while Unity uses them to build mip
        /// levels and choose the color space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format; pixels = new Color32[width * height];
        }
        public bool isReadable { get; set; } = true;
        public void SetPixels32(Color32[] p) { if (p.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size mismatch"); pixels = (Color32[])p.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Apply uploads nothing here, unlike Unity, which sends the pixels to the GPU. The
        /// two-argument form only clears isReadable.
        /// </summary>
        public void Apply() { }
        internal override Object CopyAsset() { var c = (Texture2D)base.CopyAsset(); c.pixels = (Color32[])pixels.Clone(); return c; }
    }

    public class Shader : Object { }
    public class Material : Object
    {
        /// <summary>
        /// Unity's copy constructor copies every property of the source material, but this one
        /// copies only the shader and the color.
        /// </summary>
        public Material(Material source) { shader = source?.shader; color = source?.color ?? Color.white; }
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public struct TreeInstance { public Vector3 position; public float widthScale, heightScale, rotation; public Color32 color, lightmapColor; public int prototypeIndex; }

    /// <summary>Terrain data: size, a height grid and a hole mask (true is solid ground), and tree instances.</summary>
    public sealed class TerrainData : Object
    {
        bool[,] holes = new bool[1, 1] { { true } };
        float[,] heights = new float[2, 2];
        public Vector3 size { get; set; } = new Vector3(1000, 600, 1000);
        public int heightmapResolution { get => heights.GetLength(0); set => heights = new float[value, value]; }
        public int holesResolution { get => holes.GetLength(0); set { holes = new bool[value, value]; for (int y = 0; y < value; y++) for (int x = 0; x < value; x++) holes[y, x] = true; } }
        public TreeInstance[] treeInstances { get; set; } = new TreeInstance[0];
        public bool[,] GetHoles(int x, int y, int w, int h) { var r = new bool[h, w]; for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j, i] = holes[y + j, x + i]; return r; }
        public void SetHoles(int x, int y, bool[,] value) { for (int j = 0; j < value.GetLength(0); j++) for (int i = 0; i < value.GetLength(1); i++) holes[y + j, x + i] = value[j, i]; }
        /// <summary>Height in metres at normalized coordinates, bilinear over the grid.</summary>
        public float GetInterpolatedHeight(float u, float v)
        {
            int r = heightmapResolution - 1; float fx = Mathf.Clamp01(u) * r, fy = Mathf.Clamp01(v) * r;
            int x0 = Mathf.Min(Mathf.FloorToInt(fx), r - 1), y0 = Mathf.Min(Mathf.FloorToInt(fy), r - 1); float tx = fx - x0, ty = fy - y0;
            float h = Mathf.LerpUnclamped(Mathf.LerpUnclamped(heights[y0, x0], heights[y0, x0 + 1], tx), Mathf.LerpUnclamped(heights[y0 + 1, x0], heights[y0 + 1, x0 + 1], tx), ty);
            return h * size.y;
        }
        /// <summary>Whether the ground at normalized coordinates is solid (not a hole).</summary>
        internal bool Solid(float u, float v)
        {
            int r = holesResolution; int x = Mathf.Clamp(Mathf.FloorToInt(u * r), 0, r - 1), y = Mathf.Clamp(Mathf.FloorToInt(v * r), 0, r - 1);
            return holes[y, x];
        }
        internal override Object CopyAsset() { var c = (TerrainData)base.CopyAsset(); c.holes = (bool[,])holes.Clone(); c.heights = (float[,])heights.Clone(); c.treeInstances = (TreeInstance[])treeInstances.Clone(); return c; }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }

    public class Renderer : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public virtual Bounds bounds { get => ComputeBounds(); set { } }
        internal virtual Bounds ComputeBounds() => new Bounds(transform.position, Vector3.zero);
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// In Unity, the material and materials getters make a per-renderer copy on first access.
        /// Here they return the shared materials themselves.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>Set when the renderer's mesh was combined into a static batch.</summary>
        public bool isPartOfStaticBatch { get; set; }
        public Transform staticBatchRootTransform { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { if (sharedMesh && !sharedMesh.name.EndsWith(" Instance")) { sharedMesh = (Mesh)sharedMesh.CopyAsset(); sharedMesh.name += " Instance"; } return sharedMesh; } set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds ComputeBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh ? Geometry.WorldBounds(transform, mesh.bounds) : base.ComputeBounds();
        }
    }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        readonly Dictionary<int, float> blendShapes = new Dictionary<int, float>();
        public float GetBlendShapeWeight(int i) => blendShapes.TryGetValue(i, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int i, float w) => blendShapes[i] = w;
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds ComputeBounds() => Geometry.WorldBounds(rootBone ? rootBone : transform, localBounds);
    }

    public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; } }
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// This stub gives no way to set LODs, so GetLODs always returns an empty array, unlike
        /// Unity's LODGroup, which has SetLODs.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])lods.Clone();
    }

    public enum LightType { Spot, Directional, Point, Area }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public Camera() { all.Add(this); }
        /// <summary>
        /// Unity's Camera.main is null when no enabled camera is tagged MainCamera. This stub falls
        /// back to the first enabled camera instead.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera") ?? allCameras.FirstOrDefault();
        public static Camera[] allCameras { get { all.RemoveAll(c => !c); return all.Where(c => c.isActiveAndEnabled).ToArray(); } }
        public bool useOcclusionCulling { get; set; } = true;
        public float depth { get; set; }
    }

    public class ReflectionProbe : Behaviour
    {
        public Rendering.ReflectionProbeMode mode { get; set; }
        public Texture customBakedTexture { get; set; }
        public Vector3 size { get; set; } = Vector3.one * 10f;
        public Vector3 center { get; set; }
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class AudioClip : Object { public float length { get; set; } }
    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public void Play() { isPlaying = enabled && gameObject.activeInHierarchy; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        /// <summary>
        /// PlayOneShot does nothing here and leaves isPlaying unchanged, whereas Unity plays the
        /// clip.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat; public int defaultInt; public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }
    public class AnimationClip : Object { public float length { get; set; } }
    public struct AnimatorStateInfo { public int fullPathHash; public float normalizedTime; }
    public struct AnimatorClipInfo { public AnimationClip clip; public float weight; }
    /// <summary>The controller's parameters and the clip of its entry state.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimationClip entryClip;
        public int layerCount = 1;
    }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10 }
    /// <summary>A humanoid avatar: the path of each bone below the animator.</summary>
    public class Avatar : Object
    {
        public readonly System.Collections.Generic.Dictionary<HumanBodyBones, string> BonePaths = new System.Collections.Generic.Dictionary<HumanBodyBones, string>();
        public bool isValid => true;
        public bool isHuman => BonePaths.Count > 0;
    }
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        float stateTime;
        /// <summary>
        /// The hash values differ from Unity's StringToHash, so hashes saved from the engine won't
        /// match the ones made here. The same name always gives the same number.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool isInitialized => enabled && gameObject.activeInHierarchy && runtimeAnimatorController;
        public AnimatorCullingMode cullingMode { get; set; }
        public int layerCount => runtimeAnimatorController ? runtimeAnimatorController.layerCount : 0;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];
        public Vector3 deltaPosition { get; set; }
        public Quaternion deltaRotation { get; set; } = Quaternion.identity;
        object Get(int hash)
        {
            if (values.TryGetValue(hash, out var v)) return v;
            var p = parameters.FirstOrDefault(x => x.nameHash == hash);
            return p == null ? null : p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? (object)p.defaultInt : p.defaultBool;
        }
        public void SetBool(string n, bool v) => SetBool(StringToHash(n), v);
        public void SetBool(int h, bool v) => values[h] = v;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public bool GetBool(int h) => Get(h) is bool b && b;
        public void SetFloat(string n, float v) => SetFloat(StringToHash(n), v);
        public void SetFloat(int h, float v) => values[h] = v;
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public float GetFloat(int h) => Get(h) is float f ? f : 0f;
        public void SetInteger(string n, int v) => SetInteger(StringToHash(n), v);
        public void SetInteger(int h, int v) => values[h] = v;
        public int GetInteger(string n) => GetInteger(StringToHash(n));
        public int GetInteger(int h) => Get(h) is int i ? i : 0;
        /// <summary>Back to the controller's defaults.</summary>
        public void Rebind() { values.Clear(); stateTime = 0f; }
        /// <summary>
        /// Update only adds dt times speed to stateTime and samples no clip. Play likewise ignores
        /// the state and layer and only resets the time.
        /// </summary>
        public void Update(float dt) { stateTime += dt * speed; }
        public void Play(string state, int layer = -1, float time = 0f) { stateTime = time; }
        /// <summary>
        /// Here normalizedTime is stateTime in seconds, not divided by the clip length as in Unity.
        /// fullPathHash is always the hash of "Base Layer.Entry".
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { fullPathHash = StringToHash("Base Layer.Entry"), normalizedTime = stateTime };
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) => runtimeAnimatorController && runtimeAnimatorController.entryClip ? new[] { new AnimatorClipInfo { clip = runtimeAnimatorController.entryClip, weight = 1f } } : new AnimatorClipInfo[0];
        public Transform GetBoneTransform(HumanBodyBones bone) => avatar && avatar.BonePaths.TryGetValue(bone, out var path) ? transform.Find(path) : null;
    }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public class Animation : Behaviour
    {
        public bool isPlaying { get; private set; }
        public bool Play() { isPlaying = true; return true; }
        public void Stop() { isPlaying = false; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;
        public int particleCount { get; private set; }
        public MainModule main => new MainModule { owner = this };
        internal bool playOnAwake = true;
        public void Play() => Play(true);
        /// <summary>
        /// No particles are ever emitted, so particleCount stays zero. Play, Stop and Pause only
        /// change isPlaying.
        /// </summary>
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) p.isPlaying = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { foreach (var p in Systems(withChildren)) { p.isPlaying = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particleCount = 0; } }
        public void Clear(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.particleCount = 0; }
        public void Pause(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.isPlaying = false; }
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public struct MainModule { internal ParticleSystem owner; public bool playOnAwake { get => owner.playOnAwake; set => owner.playOnAwake = value; } }
    }
    public class ParticleSystemRenderer : Renderer { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }

    internal static class Geometry
    {
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            var m = t.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }
}
