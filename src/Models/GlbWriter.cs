/*
 * Packs a list of primitives into one glb byte array and reports the overall bounding box. Add
 * collects Primitive objects. Write then walks them twice in the same order. The first pass
 * appends vertex and index data to one memory buffer, records a buffer view and an accessor for
 * each array, and writes a mesh per primitive. The second pass writes a material per primitive and
 * collects the distinct texture URIs. The JSON fragments, built in separate writers, are spliced
 * into the root document, which is framed with the binary buffer as header, JSON chunk and BIN
 * chunk; mesh i, node i and material i all refer to primitive i.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MuninMap.Util;

namespace MuninMap.Models
{
    // Writes primitives as one glTF 2.0 binary (glb): a node, mesh and material per primitive,
    // textures referenced by relative URI rather than embedded.
    internal sealed class GlbWriter
    {
        /// <summary>
        /// One drawable part: positions with optional normals and UVs, and triangle indices into
        /// those vertices. Colour, roughness and emissive channels are clamped to 0..1 when
        /// written.
        /// </summary>
        public sealed class Primitive
        {
            /// <summary>
            /// Flat arrays with three floats a vertex in positions and normals and two in uvs; only
            /// positions sets the vertex count.
            /// </summary>
            public float[] positions, normals, uvs;
            /// <summary>
            /// Must not be null; Write copies the values into the buffer as they are, as unsigned
            /// 32-bit scalars.
            /// </summary>
            public uint[] indices;
            public float r = 1f, g = 1f, b = 1f, roughness = 1f;
            public float er, eg, eb;
            public string textureUri, emissiveUri;
            /// <summary>
            /// alphaMask gives MASK mode with a 0.5 cutoff; foliage makes the material
            /// double-sided.
            /// </summary>
            public bool alphaMask, foliage;
            public string name;
        }

        /// <summary>
        /// A primitive's place in this list is its mesh, node and material index.
        /// </summary>
        private readonly List<Primitive> prims = new List<Primitive>();

        public int Count { get { return prims.Count; } }

        public void Add(Primitive p) { prims.Add(p); }

        /// <summary>
        /// bounds receives min x, y, z then max x, y, z over every primitive that has vertices, and
        /// stays all zero when none has any.
        /// </summary>
        public byte[] Write(string name, out float[] bounds)
        {
            bounds = new float[6];
            var any = false;
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // Views, accessors and meshes grow together in one pass but sit in different places of
            // the root JSON, so each gets its own writer; each array is left open until it is
            // spliced in.
            var views = new JsonWriter(1024).BeginArray();
            var accs = new JsonWriter(2048).BeginArray();
            var meshes = new JsonWriter(1024).BeginArray();
            // Counts accessors; because each accessor gets its own view, it is also the index of
            // the next buffer view.
            var n = 0;

            // One buffer view and one accessor for an array; returns the accessor's index.
            int Data(float[] f, uint[] u, int comp, string type, int count, int target, float[] min, float[] max)
            {
                // Every value is 4 bytes, so each view starts 4-byte aligned, as glTF needs for
                // float and uint32 data.
                var off = (int)ms.Length;
                if (f != null) foreach (var x in f) bw.Write(x);
                else foreach (var x in u) bw.Write(x);
                // Flushing first makes ms.Length include the bytes just written.
                bw.Flush();
                views.BeginObject().Prop("buffer", 0).Prop("byteOffset", off)
                    .Prop("byteLength", (int)ms.Length - off).Prop("target", target).End();
                accs.BeginObject().Prop("bufferView", n).Prop("componentType", comp)
                    .Prop("count", count).Prop("type", type);
                // Only POSITION passes min and max, which glTF requires for that attribute.
                if (min != null) accs.Key("min").Raw(Arr(min)).Key("max").Raw(Arr(max));
                accs.End();
                return n++;
            }

            for (var i = 0; i < prims.Count; i++)
            {
                var p = prims[i];
                // Example: 12 position floats give vc = 4; one or two floats past a multiple of
                // three are ignored.
                var vc = p.positions.Length / 3;
                var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
                var max = new[] { float.MinValue, float.MinValue, float.MinValue };
                // v % 3 picks the axis: v = 4 is the y of the second vertex.
                for (var v = 0; v < vc * 3; v++)
                {
                    min[v % 3] = Math.Min(min[v % 3], p.positions[v]);
                    max[v % 3] = Math.Max(max[v % 3], p.positions[v]);
                }
                if (vc > 0)
                {
                    for (var k = 0; k < 3; k++)
                    {
                        // any tells whether bounds already holds a real box, so the zero-filled
                        // start isn't merged in as a point at the origin.
                        bounds[k] = any ? Math.Min(bounds[k], min[k]) : min[k];
                        bounds[k + 3] = any ? Math.Max(bounds[k + 3], max[k]) : max[k];
                    }
                    any = true;
                }
                // Data runs inside the chain, so bytes are appended and accessors numbered in the
                // order POSITION, NORMAL, TEXCOORD_0, indices. 5126 and 5125 are the float and
                // unsigned int component types; 34962 and 34963 are the array and element-array
                // buffer targets.
                meshes.BeginObject().Prop("name", NameOf(i)).Key("primitives").BeginArray().BeginObject()
                    .Key("attributes").BeginObject()
                    .Prop("POSITION", Data(p.positions, null, 5126, "VEC3", vc, 34962, min, max));
                // Normals and UVs are written only when they match the vertex count.
                if (p.normals != null && p.normals.Length == vc * 3)
                    meshes.Prop("NORMAL", Data(p.normals, null, 5126, "VEC3", vc, 34962, null, null));
                if (HasUv(p))
                    meshes.Prop("TEXCOORD_0", Data(p.uvs, null, 5126, "VEC2", vc, 34962, null, null));
                // The first End closes attributes; the three after material close the primitive,
                // the primitives array and the mesh.
                meshes.End().Prop("indices", Data(null, p.indices, 5125, "SCALAR", p.indices.Length, 34963, null, null))
                    .Prop("material", i).End().End().End();
            }

            // URI to image index in first-seen order, so a texture shared by several materials is
            // listed once.
            var images = new Dictionary<string, int>();
            var mats = new JsonWriter(1024).BeginArray();
            // The texture for a URI; textures and images share their index.
            int Tex(string uri)
            {
                int t;
                // The first URI gets 0 and a second distinct one gets 1; a repeat of the first
                // returns 0 again.
                if (!images.TryGetValue(uri, out t)) images[uri] = t = images.Count;
                return t;
            }
            for (var i = 0; i < prims.Count; i++)
            {
                var p = prims[i];
                // metallicFactor is fixed at 0 and the alpha of baseColorFactor at 1; colour
                // channels keep up to four decimals.
                mats.BeginObject().Prop("name", NameOf(i)).Key("pbrMetallicRoughness").BeginObject()
                    .Key("baseColorFactor").BeginArray().Value(Clamp(p.r), 4).Value(Clamp(p.g), 4).Value(Clamp(p.b), 4).Value(1)
                    .End().Prop("metallicFactor", 0).Prop("roughnessFactor", Clamp(p.roughness), 4);
                // Textures are bound only where the primitive has UVs to read them with.
                var uv = HasUv(p);
                if (uv && p.textureUri != null) mats.Key("baseColorTexture").BeginObject().Prop("index", Tex(p.textureUri)).End();
                // Closes pbrMetallicRoughness; the emissive and alpha properties belong to the
                // material object itself.
                mats.End();
                if (p.er > 0f || p.eg > 0f || p.eb > 0f)
                    mats.Key("emissiveFactor").BeginArray().Value(Clamp(p.er), 4).Value(Clamp(p.eg), 4).Value(Clamp(p.eb), 4).End();
                if (uv && p.emissiveUri != null) mats.Key("emissiveTexture").BeginObject().Prop("index", Tex(p.emissiveUri)).End();
                if (p.alphaMask) mats.Prop("alphaMode", "MASK").Prop("alphaCutoff", 0.5f, 2);
                if (p.foliage) mats.Prop("doubleSided", true);
                mats.End();
            }

            // glTF lists a scene's node indices inside the scene object, so the scene stays open
            // until those are written.
            var j = new JsonWriter(4096).BeginObject();
            j.Key("asset").BeginObject().Prop("version", "2.0").Prop("generator", "MuninMap").End();
            j.Prop("scene", 0).Key("scenes").BeginArray().BeginObject().Prop("name", name);
            // With no primitives the document has no nodes, meshes, accessors, views or buffers,
            // and binLen is 0, so the BIN chunk is left out.
            if (prims.Count > 0)
            {
                j.Key("nodes").BeginArray();
                for (var i = 0; i < prims.Count; i++) j.Value(i);
                // Closes the scene's node list, the scene object and the scenes array, before the
                // top-level nodes array.
                j.End().End().End();
                j.Key("nodes").BeginArray();
                for (var i = 0; i < prims.Count; i++) j.BeginObject().Prop("name", NameOf(i)).Prop("mesh", i).End();
                j.End();
                j.Key("meshes").Raw(meshes.End().ToString()).Key("materials").Raw(mats.End().ToString());
                if (images.Count > 0)
                {
                    var uris = new string[images.Count];
                    // Inverts the map so that entry t is both image t and texture t, whose source
                    // points at image t.
                    foreach (var kv in images) uris[kv.Value] = kv.Key;
                    j.Key("textures").BeginArray();
                    for (var t = 0; t < uris.Length; t++) j.BeginObject().Prop("source", t).End();
                    j.End().Key("images").BeginArray();
                    foreach (var u in uris) j.BeginObject().Prop("uri", u).End();
                    j.End();
                }
                j.Key("accessors").Raw(accs.End().ToString()).Key("bufferViews").Raw(views.End().ToString());
                // A single buffer with no uri, so it refers to the glb's BIN chunk; byteLength is
                // the unpadded length.
                j.Key("buffers").BeginArray().BeginObject().Prop("byteLength", (int)ms.Length).End().End();
            }
            else j.End().End();
            j.End();

            var json = Encoding.UTF8.GetBytes(j.ToString());
            // Chunks are padded to a multiple of four: 37 bytes of JSON give (37 + 3) & ~3 = 40.
            var jsonLen = (json.Length + 3) & ~3;
            var binLen = ((int)ms.Length + 3) & ~3;
            var outMs = new MemoryStream();
            var o = new BinaryWriter(outMs);
            o.Write(0x46546C67u); // "glTF"
            o.Write(2u);
            // The 12-byte header, then an 8-byte chunk header plus the padded JSON, plus an 8-byte
            // header and the padded data when a BIN chunk follows.
            o.Write((uint)(12 + 8 + jsonLen + (binLen > 0 ? 8 + binLen : 0)));
            o.Write((uint)jsonLen);
            o.Write(0x4E4F534Au); // "JSON"
            o.Write(json);
            // The JSON chunk is padded with spaces and the BIN chunk with zeros, as the glb layout
            // specifies.
            for (var k = json.Length; k < jsonLen; k++) o.Write((byte)' ');
            if (binLen > 0)
            {
                o.Write((uint)binLen);
                o.Write(0x004E4942u); // "BIN\0"
                // Flushed before ms writes into outMs directly, so the chunk header lands ahead of
                // the data.
                o.Flush();
                ms.WriteTo(outMs);
                for (var k = (int)ms.Length; k < binLen; k++) o.Write((byte)0);
            }
            o.Flush();
            return outMs.ToArray();
        }

        /// <summary>
        /// UVs count only with exactly two floats a vertex and at least one: 4 vertices need 8 uv
        /// floats.
        /// </summary>
        private static bool HasUv(Primitive p) { return p.uvs != null && p.uvs.Length == p.positions.Length / 3 * 2 && p.uvs.Length > 0; }

        /// <summary>
        /// An unnamed primitive at index 3 is called "part3".
        /// </summary>
        private string NameOf(int i) { return prims[i].name ?? "part" + i; }

        /// <summary>
        /// NaN fails v &gt; 0 and becomes 0; 1.7 gives 1 and -0.2 gives 0.
        /// </summary>
        private static float Clamp(float v) { return v > 0f ? (v < 1f ? v : 1f) : 0f; }

        // Exact values (round-trip format), as min and max must match the data.
        private static string Arr(float[] a)
        {
            var s = new string[a.Length];
            for (var i = 0; i < a.Length; i++)
                s[i] = float.IsNaN(a[i]) || float.IsInfinity(a[i]) ? "0" : a[i].ToString("R", CultureInfo.InvariantCulture);
            return "[" + string.Join(",", s) + "]";
        }
    }
}
