// Stand-in for Unity's rendering side: meshes, materials, shaders, textures, renderers, lights, Application and
// ImageConversion (its PNG writing handed on to StbImageWriteSharp). Nothing is drawn; the data is kept as given.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private List<int[]> subs = new List<int[]> { new int[0] };
        private bool readable = true;

        private T[] Read<T>(T[] a) => readable ? (T[])a.Clone() : new T[0];
        public Vector3[] vertices { get => Read(verts); set { verts = value ?? new Vector3[0]; RecalculateBounds(); } }
        public Vector3[] normals { get => Read(norms); set => norms = value ?? new Vector3[0]; }
        public Vector2[] uv { get => Read(uvs); set => uvs = value ?? new Vector2[0]; }
        public int[] triangles => readable ? subs.SelectMany(s => s).ToArray() : new int[0];
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }
        public Bounds bounds { get; set; }
        public bool isReadable => readable;

        public void SetTriangles(int[] tris, int submesh)
        {
            // An index at or past subMeshCount grows the list instead of failing, and the indices
            // are never checked against the vertex count; Unity logs an error for an out-of-range
            // submesh.
            if (subMeshCount <= submesh) subMeshCount = submesh + 1;
            subs[submesh] = tris;
        }

        public int[] GetTriangles(int submesh) => Read(subs[submesh]);
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].Length;

        // A mesh marked no longer readable answers empty arrays but keeps its counts and bounds, as the engine does.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        internal Mesh CopyInto(Mesh m)
        {
            m.verts = verts; m.norms = norms; m.uvs = uvs; m.subs = new List<int[]>(subs); m.bounds = bounds; m.name = name;
            return m;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Any name gives a new shader carrying that name, so Find never returns null here, whereas
        /// Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    // A material holds the properties it was given; HasProperty answers for those.
    public class Material : Object
    {
        private readonly Dictionary<string, Vector4> values = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private List<string> keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader;
            values = new Dictionary<string, Vector4>(source.values);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new List<string>(source.keywords);
            mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
        }

        public Shader shader { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public string[] shaderKeywords => keywords.ToArray();
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public bool HasProperty(string p) => values.ContainsKey(p) || textures.ContainsKey(p);

        public Vector4 GetVector(string p) => values.TryGetValue(p, out var v) ? v : default(Vector4);
        public Color GetColor(string p) { var v = GetVector(p); return new Color(v.x, v.y, v.z, v.w); }
        public void SetColor(string p, Color c) { values[p] = new Vector4(c.r, c.g, c.b, c.a); }
        public float GetFloat(string p) => GetVector(p).x;
        public void SetFloat(string p, float f) { values[p] = new Vector4(f, 0f, 0f, 0f); }
        public Texture GetTexture(string p) => textures.TryGetValue(p, out var t) ? t : null;
        public void SetTexture(string p, Texture t) { textures[p] = t; }
        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();
    }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }

        protected virtual Mesh BoundsMesh => null;

        // The mesh's bounds carried through the transform: an axis-aligned box in world space.
        public Bounds bounds
        {
            get
            {
                var m = BoundsMesh;
                var b = m != null ? m.bounds : new Bounds();
                var w = transform.localToWorldMatrix;
                var box = new Bounds(w.MultiplyPoint3x4(b.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    box.Encapsulate(w.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3(i % 2 == 0 ? -1 : 1, i / 2 % 2 == 0 ? -1 : 1, i < 4 ? -1 : 1))));
                return box;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        protected override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        protected override Mesh BoundsMesh => sharedMesh;

        // Without a skinning pass the bind pose is the pose: the baked mesh is the shared mesh, readable.
        public void BakeMesh(Mesh mesh) { sharedMesh.CopyInto(mesh); }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public static class Application
    {
        public static string dataPath { get; set; } = "";
    }

    public static class ImageConversion
    {
        public static byte[] EncodeArrayToPNG(byte[] array, Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            var ms = new MemoryStream();
            // format and rowBytes are ignored: the array is always written as tightly packed 8-bit
            // RGBA, while Unity encodes by the given format and row stride.
            new StbImageWriteSharp.ImageWriter().WritePng(array, (int)width, (int)height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }
}
