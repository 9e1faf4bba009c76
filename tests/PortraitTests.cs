/*
 * Tests portrait building end to end. A player's key comes from /players.json, the manifest is
 * polled from /portraits/{key}.json, and the GLB it names is fetched from /models/ and parsed by
 * hand. The helpers split the GLB into its JSON and binary chunks and turn accessors back into
 * arrays, so tests can check vertex counts, index ranges, winding and UVs. Some tests add items to
 * ObjectDB or swap the Player prefab's Animator, and they undo this in finally because every test
 * in the collection shares the world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Host;
using MuninMap.Live;
using MuninMap.Models;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("world")]
    public class PortraitTests
    {
        private readonly WorldFixture world;
        public PortraitTests(WorldFixture world) { this.world = world; }

        /// <summary>
        /// Polls until the named player is listed with a non-null portrait key; the lambda assigns
        /// key as it goes, so the last value read is returned.
        /// </summary>
        internal static string KeyOf(WorldFixture w, string player)
        {
            string key = null;
            Assert.True(w.Until(() => (key = JsonDocument.Parse(w.Get("/players.json").body).RootElement.GetProperty("players")
                .EnumerateArray().Where(p => p.GetProperty("name").GetString() == player)
                .Select(p => p.GetProperty("portrait").GetString()).FirstOrDefault()) != null));
            return key;
        }

        // Polls the route until the manifest is there (and done holds).
        internal static JsonElement Manifest(WorldFixture w, string key, Func<JsonElement, bool> done = null)
        {
            JsonElement m = default;
            // A body that still has a "pending" property counts as not ready.
            Assert.True(w.Until(() => !(m = JsonDocument.Parse(w.Get("/portraits/" + key + ".json").body).RootElement)
                .TryGetProperty("pending", out _) && (done == null || done(m))));
            return m;
        }

        internal static string[] Strings(JsonElement m, string p) => m.GetProperty(p).EnumerateArray().Select(e => e.GetString()).ToArray();

        /// <summary>
        /// Reads the GLB by its layout. The 12-byte header holds the magic, version 2 and a total
        /// length that must equal the downloaded size. The JSON chunk's length jl is at byte 12,
        /// its type at 16 and its text from 20. The binary chunk's length is at 20 + jl, its type
        /// at 24 + jl and its data from 28 + jl; with jl = 100 these are 120, 124 and 128.
        /// </summary>
        private (JsonElement json, byte[] bin) Glb(JsonElement manifest)
        {
            var b = world.Bytes("/models/" + manifest.GetProperty("glb").GetString());
            Assert.Equal((0x46546C67u, 2u, (uint)b.Length), (BitConverter.ToUInt32(b, 0), BitConverter.ToUInt32(b, 4), BitConverter.ToUInt32(b, 8)));
            var jl = BitConverter.ToInt32(b, 12);
            Assert.Equal((0x4E4F534Au, 0x004E4942u), (BitConverter.ToUInt32(b, 16), BitConverter.ToUInt32(b, 24 + jl)));
            return (JsonDocument.Parse(Encoding.UTF8.GetString(b, 20, jl)).RootElement, b.AsSpan(28 + jl, BitConverter.ToInt32(b, 20 + jl)).ToArray());
        }

        /// <summary>
        /// Reinterprets the whole buffer view behind an accessor as T values without applying any
        /// accessor byte offset. The result matches the accessor only when each accessor owns its
        /// view, which the count checks below rely on.
        /// </summary>
        private static T[] Read<T>((JsonElement json, byte[] bin) g, JsonElement accessor) where T : struct
        {
            var v = g.json.GetProperty("bufferViews")[g.json.GetProperty("accessors")[accessor.GetInt32()].GetProperty("bufferView").GetInt32()];
            return MemoryMarshal.Cast<byte, T>(g.bin.AsSpan(v.GetProperty("byteOffset").GetInt32(), v.GetProperty("byteLength").GetInt32())).ToArray();
        }

        /// <summary>
        /// Only the first primitive of each mesh is looked at.
        /// </summary>
        private static IEnumerable<JsonElement> Prims((JsonElement json, byte[] bin) g) =>
            g.json.GetProperty("meshes").EnumerateArray().Select(m => m.GetProperty("primitives")[0]);

        /// <summary>
        /// Builds a key from a look with a fixed skin colour and a gear function that maps a slot
        /// name such as "left", "right" or "helmet" to an item name or null, then waits for that
        /// key's manifest.
        /// </summary>
        private JsonElement Made(Func<string, string> gear) =>
            Manifest(world, Portraits.Id(new Players.Look { skin = new Vector3(0.1f, 0.2f, 0.3f) }, gear, null));

        [Fact]
        public void PlayersPortraitIsMadeByPumpAndServedAsGlbWithManifest()
        {
            var m = Manifest(world, KeyOf(world, "Ragnhild"));
            var g = Glb(m);
            // The GLB must have one node per part counted in the manifest.
            Assert.Equal(m.GetProperty("parts").GetInt32(), g.json.GetProperty("nodes").GetArrayLength());
            Assert.Contains(g.json.GetProperty("nodes").EnumerateArray(), n => n.GetProperty("name").GetString() == "munin_body");
            int Count(JsonElement a) => g.json.GetProperty("accessors")[a.GetInt32()].GetProperty("count").GetInt32();
            foreach (var p in Prims(g))
            {
                var pos = p.GetProperty("attributes").GetProperty("POSITION");
                var count = Count(pos);
                // Positions take three floats per vertex. The highest index plus one must equal
                // the vertex count, so the last vertex is used and no index runs past the array.
                Assert.Equal(count * 3, Read<float>(g, pos).Length);
                var indices = Read<uint>(g, p.GetProperty("indices"));
                Assert.Equal(Count(p.GetProperty("indices")), indices.Length);
                Assert.Equal(count, (int)indices.Max() + 1);
                if (p.GetProperty("attributes").TryGetProperty("TEXCOORD_0", out var uv))
                    Assert.Equal((count, count * 2), (Count(uv), Read<float>(g, uv).Length));
            }
            // At least one primitive must carry UVs.
            Assert.Contains(Prims(g), p => p.GetProperty("attributes").TryGetProperty("TEXCOORD_0", out _));
            var parts = Strings(m, "partList");
            // Part labels start with the part name followed by " (", so the prefix match ignores
            // whatever follows.
            foreach (var part in new[] { "body (", "hair (", "beard (", "blade (", "glow (", "torch (", "chest_leather (" })
                Assert.Contains(parts, p => p.StartsWith(part));
            // Skin and hair colours come back as Players.Hex of the expected look colours.
            Assert.Equal(Players.Hex(new Vector3(0.9f, 0.7f, 0.6f)), m.GetProperty("skinColor").GetString());
            Assert.Equal(Players.Hex(new Vector3(0.8f, 0.6f, 0.2f)), m.GetProperty("hairColor").GetString());
            // The torch must show as a flickering light plus exactly one particle system named
            // fire, with some baked count above zero. Its material must appear in the glow list
            // and as a glTF material with emissive red 1 and blue 0.1.
            Assert.Contains(m.GetProperty("effects").EnumerateArray(), e => e.GetProperty("kind").GetString() == "light" && e.TryGetProperty("flicker", out _));
            var fire = Assert.Single(m.GetProperty("effects").EnumerateArray(), e => e.GetProperty("kind").GetString() == "ps");
            Assert.Equal("fire", fire.GetProperty("name").GetString());
            Assert.Contains(fire.GetProperty("bake").GetProperty("counts").EnumerateArray(), c => c.GetInt32() > 0);
            Assert.StartsWith("torch_mat [Standard] colour 1,", Assert.Single(Strings(m, "glow")));
            Assert.Contains(g.json.GetProperty("materials").EnumerateArray(), x => x.TryGetProperty("emissiveFactor", out var e)
                && (e[0].GetSingle(), e[2].GetSingle()) == (1f, 0.1f));
            // The right-hand sword gives one weapon glow entry, and its noise texture path must
            // also be served under /models/.
            var glow = Assert.Single(m.GetProperty("weaponGlow").EnumerateArray());
            Assert.Equal(("SwordIron_glow", "hd/curlnoise.png"), (glow.GetProperty("mat").GetString(), glow.GetProperty("noise").GetString()));
            Assert.Equal(HttpStatusCode.OK, world.Get("/models/hd/curlnoise.png").status);
        }

        /// <summary>
        /// "abc" is too short and "0123456g" has a non-hex digit, and both get matching files
        /// written. "0badf00d" is well formed but no player gives it.
        /// </summary>
        [Theory]
        [InlineData("abc", true)]
        [InlineData("0123456g", true)]
        [InlineData("0badf00d", false)]
        public void KeysNotEightHexDigitsOrGivenByNoPlayerAre404(string key, bool filesThere)
        {
            // The stray files are named as a portrait for the key would be, which shows that files
            // in the store alone do not make a key served. File.Delete does not throw for files
            // never written, so the finally works in every case.
            var files = new[] { ".json", ".glb" }.Select(x => Path.Combine(ModelStore.Root, "portrait_" + key + x)).ToArray();
            try
            {
                foreach (var f in files) if (filesThere) File.WriteAllText(f, "{}");
                Assert.Null(Portraits.Json(key));
                Assert.Equal(HttpStatusCode.NotFound, world.Get("/portraits/" + key + ".json").status);
            }
            finally { foreach (var f in files) File.Delete(f); }
        }

        /// <summary>
        /// Builds a minimal item prefab: an ItemDrop root, an "attach" child with the given scale,
        /// and a mesh part under it whose Standard material is named after the item. It then
        /// registers the prefab in ObjectDB so gear lookups by name find it.
        /// </summary>
        private static GameObject Item(string name, Vector3 scale, Mesh mesh)
        {
            var go = new GameObject(name);
            go.AddComponent<ItemDrop>();
            var attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            attach.transform.localScale = scale;
            var part = new GameObject(name + "_part");
            part.transform.SetParent(attach.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        [Fact]
        public void FarPartsAreSkippedAndWindingIsReversedUnlessMirrored()
        {
            // The far box is centred 4 units up, so its part should be skipped as far from the
            // body. The flat box is 0.01 thick and sits under an attach scaled -1 on x.
            var far = Item("MuninFar", Vector3.one, World.Box("far", Vector3.one * 0.2f, new Vector3(0f, 4f, 0f)));
            var flat = World.Box("flat", new Vector3(0.2f, 0.01f, 0.2f), Vector3.zero);
            var mirrored = Item("MuninMirrored", new Vector3(-1f, 1f, 1f), flat);
            try
            {
                var m = Made(s => s == "right" ? "MuninFar" : s == "helmet" ? "MuninMirrored" : s == "left" ? "Torch" : null);
                Assert.Contains(Strings(m, "skipped"), s => s.StartsWith("MuninFar_part: far from the body"));
                var g = Glb(m);
                var src = flat.GetTriangles(0).Select(i => (uint)i).ToArray();
                // Swaps the first and third index of each triangle. For i = 3, 4, 5 it takes
                // src[5], src[4], src[3], so a triangle (0,1,2) becomes (2,1,0).
                var reversed = src.Select((_, i) => src[i / 3 * 3 + 2 - i % 3]).ToArray();
                var prims = Prims(g).ToList();
                // Exactly three primitives are expected once the far part is dropped.
                Assert.Equal(3, prims.Count);
                foreach (var p in prims)
                {
                    var acc = g.json.GetProperty("accessors")[p.GetProperty("attributes").GetProperty("POSITION").GetInt32()];
                    // The flat part is picked out by a y extent under 0.02. Its negative scale
                    // already flips handedness, so its indices keep the source order. Every other
                    // primitive must hold the reversed list, which assumes they share the box's
                    // triangle list.
                    var isFlat = acc.GetProperty("max")[1].GetSingle() - acc.GetProperty("min")[1].GetSingle() < 0.02f;
                    Assert.Equal(isFlat ? src : reversed, Read<uint>(g, p.GetProperty("indices")));
                }
            }
            finally
            {
                // Removes the added items from ObjectDB and destroys them.
                foreach (var go in new[] { far, mirrored }) { ObjectDB.instance.m_items.Remove(go); UnityEngine.Object.DestroyImmediate(go); }
            }
        }

        [Fact]
        public void StyleVariantPicksItsCellOfTheSheet()
        {
            // Waits until the manifest reports textures before reading the GLB, because the style
            // image is looked up among its images.
            var g = Glb(Manifest(world, KeyOf(world, "Bjorn"), m => m.GetProperty("textures").GetBoolean()));
            var image = g.json.GetProperty("images").EnumerateArray().ToList().FindIndex(i => i.GetProperty("uri").GetString() == "hd/ShieldWood_style.png");
            // Exactly one primitive must use the style sheet as its base colour texture.
            var shield = Assert.Single(Prims(g), p => g.json.GetProperty("materials")[p.GetProperty("material").GetInt32()]
                .GetProperty("pbrMetallicRoughness").TryGetProperty("baseColorTexture", out var t) && t.GetProperty("index").GetInt32() == image);
            var uv = Read<float>(g, shield.GetProperty("attributes").GetProperty("TEXCOORD_0"));
            // The variant's cell is the column from u 0.5 to 0.75 and the row from v 0.75 to 1,
            // and every UV of the shield must fall inside it.
            Assert.All(uv.Where((_, i) => i % 2 == 0), u => Assert.InRange(u, 0.5f, 0.75f));
            Assert.All(uv.Where((_, i) => i % 2 == 1), v => Assert.InRange(v, 0.75f, 1f));
        }

        /// <summary>
        /// Records every Animator copied from it, so the test can read the parameters set on the
        /// copies made from the prefab.
        /// </summary>
        private sealed class RecordingAnimator : Animator
        {
            public static readonly List<RecordingAnimator> Copies = new List<RecordingAnimator>();
            protected override void OnCopied() { base.OnCopied(); Copies.Add(this); }
        }

        [Fact]
        public void TorchInTheLeftHandGivesStanceSixOnTheAnimator()
        {
            // Swaps the Player prefab's Visual Animator for the recording one; the finally puts
            // back a plain Animator.
            var visual = ZNetScene.instance.GetPrefab("Player").transform.Find("Visual").gameObject;
            UnityEngine.Object.DestroyImmediate(visual.GetComponent<Animator>());
            visual.AddComponent<RecordingAnimator>();
            try
            {
                Made(s => s == "left" ? "Torch" : s == "right" ? "SwordIron" : null);
                // With a torch in the left hand, some copy must have 6 in both statei and statef
                // and culling mode AlwaysAnimate.
                Assert.Contains(RecordingAnimator.Copies, a => a.GetInteger("statei") == 6 && a.GetFloat("statef") == 6f
                    && a.cullingMode == AnimatorCullingMode.AlwaysAnimate);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(visual.GetComponent<Animator>());
                visual.AddComponent<Animator>();
            }
        }
    }
}
