/*
 * Runs the material, mesh and texture extractors into a throwaway store and checks what they
 * write, then checks that portraits made through PortraitTests pick up the fetched or cached data.
 * Fresh waits for every extractor's Running flag to clear and makes the directory that Dispose
 * deletes. Run gives an extractor a completion callback and blocks until that callback fires.
 * ModelStore.Root is shared by the whole process, so a test that repoints it or writes into it
 * puts it back in finally.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MuninMap.Models;
using Xunit;

namespace Program.Tests
{
    [Collection("world")]
    public class ExtractorTests : IDisposable
    {
        private readonly WorldFixture world;
        /// <summary>
        /// Null until Fresh runs, so Dispose deletes nothing for a test that never made a store.
        /// </summary>
        private string dir;
        public ExtractorTests(WorldFixture world) { this.world = world; }
        public void Dispose() { if (dir != null) Directory.Delete(dir, true); }

        // A fresh store once the plugin's fetches are over (no frames run meanwhile, so none starts).
        private void Fresh()
        {
            Assert.True(SpinWait.SpinUntil(() => !MaterialExtractor.Running && !MeshExtractor.Running && !TextureExtractor.Running, 10000));
            dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "munin-store-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// start receives the callback to call when the run ends; it must return true, meaning the
        /// run was accepted, and the callback must fire within 10 seconds.
        /// </summary>
        private static void Run(Func<Action, bool> start)
        {
            var done = new ManualResetEventSlim();
            Assert.True(start(done.Set));
            Assert.True(done.Wait(10000));
        }

        [Fact]
        public void PortraitIsMadeAgainWithTheFetchedHelmetAndTextures()
        {
            var id = PortraitTests.KeyOf(world, "Ragnhild");
            Fresh();
            // Kept so that finally can point the shared store back for later tests.
            var root = ModelStore.Root;
            // A store of its own, so the first portrait is made before anything is fetched.
            ModelStore.Root = dir;
            try
            {
                var first = PortraitTests.Manifest(world, id);
                Assert.Contains("helmet: locked mesh (fetching)", PortraitTests.Strings(first, "skipped"));
                var last = PortraitTests.Manifest(world, id, m => m.GetProperty("textures").GetBoolean());
                Assert.Contains(PortraitTests.Strings(last, "partList"), p => p.StartsWith("helmet (from files"));
                Assert.Equal(0.4f, last.GetProperty("weaponGlow")[0].GetProperty("scroll").GetSingle());
                Assert.Equal(HttpStatusCode.OK, world.Get("/models/" + last.GetProperty("body").GetProperty("skin").GetString()).status);
            }
            finally { ModelStore.Root = root; }
        }

        [Fact]
        public void MaterialFloatsComeInRedAndTriedIsSetOnlyWhenTheGameLacksTheMaterial()
        {
            Fresh();
            var names = new[] { "SwordIron_glow", "no_such_mat" };
            // While Running is already set, Start refuses and returns false; finally clears the
            // flag so the real run below can start.
            MaterialExtractor.Running = true;
            try { Assert.False(MaterialExtractor.Start(names, dir, null)); }
            finally { MaterialExtractor.Running = false; }
            Run(d => MaterialExtractor.Start(names, dir, d));
            Assert.True(MaterialExtractor.TryColor(dir, "SwordIron_glow", "#_ScrollSpeed", out var c, out var tried));
            // A float comes back as a color with its value in red, so 0.4 reads as (0.4, 0, 0);
            // tried stays false because the material exists.
            Assert.Equal((0.4f, 0f, 0f, false), (c.r, c.g, c.b, tried));
            // A missing property on an existing material gives false with tried false, while a
            // missing material gives false with tried true.
            Assert.False(MaterialExtractor.TryColor(dir, "SwordIron_glow", "#_Nothing", out _, out tried) || tried);
            Assert.False(MaterialExtractor.TryColor(dir, "no_such_mat", "_Color", out _, out tried));
            Assert.True(tried);
            // Once both names have been handled in this store, a further Start returns false.
            Assert.False(MaterialExtractor.Start(names, dir, null));
        }

        [Fact]
        public void SheetsAreHalvedUntilNoSideExceedsTheSize()
        {
            Fresh();
            Run(d => TextureExtractor.Start(new[] { "ShieldWood_style" }, dir, 1024, d));
            var png = File.ReadAllBytes(Path.Combine(dir, PrefabExporter.TextureFileName("ShieldWood_style")));
            // A PNG has its IHDR chunk type at byte 12, then width and height as big-endian 32-bit
            // ints at bytes 16 and 20, so this reads the written size as 1024 by 128.
            Assert.Equal((0x49484452, 1024, 128), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(12)),
                BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        }

        [Fact]
        public void MeshesAreFoundByKeyAndACachedMeshIsFittedToTheBounds()
        {
            Fresh();
            var key = MeshCache.Key("helmet_bronze", 24, 1, 36);
            Run(d => MeshExtractor.Start(new[] { key }, dir, d));
            Assert.True(MeshCache.Exists(dir, key));
            var good = MeshCache.Load(dir, key);
            var id = PortraitTests.KeyOf(world, "Ragnhild");
            // Every position is doubled, so the cached helmet is twice the size its bounds call
            // for, and the remade portrait should report a 2x resize.
            var scaled = new MeshCache.Data { positions = good.positions.Select(p => p * 2f).ToArray(), normals = good.normals, uvs = good.uvs, subMeshes = good.subMeshes };
            try
            {
                // This writes into the real store, not dir, so finally saves the good mesh back
                // and remakes the portrait, leaving it as other tests expect.
                MeshCache.Save(ModelStore.Root, key, scaled);
                Assert.Contains("helmet resized 2x", PortraitTests.Strings(Remake(id), "resized"));
            }
            finally
            {
                MeshCache.Save(ModelStore.Root, key, good);
                Remake(id);
            }
        }

        // Without its glb the manifest is not served: the portrait is pending and made again.
        private System.Text.Json.JsonElement Remake(string id)
        {
            File.Delete(Path.Combine(ModelStore.Root, "portrait_" + id + ".glb"));
            Assert.Equal("{\"pending\":true}", Portraits.Json(id));
            return PortraitTests.Manifest(world, id);
        }
    }
}
