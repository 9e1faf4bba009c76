/*
 * Checks ParticleExport against the game's torch flame: the baked JSON, the blend mode chosen for
 * a material, the dropping of systems that show or emit nothing, and how transform scale reaches
 * sizes. Torch copies the torch's attach child and lets a test edit the copy's particle system. It
 * then exports that system with an identity matrix and lookups that always answer null, parses the
 * result, and destroys the copy even if the export throws.
 */
using System;
using System.Linq;
using System.Text.Json;
using MuninMap.Models;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    [Collection("world")]
    public class ParticleTests
    {
        public ParticleTests(WorldFixture world) { }

        // An instance of the torch with its flame, changed by edit, exported as Portraits' Effects calls it.
        private static JsonElement? Torch(Action<ParticleSystem, GameObject> edit = null)
        {
            // A copy, so edits never reach the prefab that other tests read.
            var go = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Torch").transform.Find("attach").gameObject);
            try
            {
                var ps = go.GetComponentInChildren<ParticleSystem>();
                edit?.Invoke(ps, go);
                var s = ParticleExport.System(ps, Matrix4x4.identity, m => null, (m, p) => null);
                // A null from System means the system was left out, and it is passed on as an
                // empty JsonElement?.
                return s == null ? (JsonElement?)null : JsonDocument.Parse(s).RootElement;
            }
            finally { Object.Destroy(go); }
        }

        [Fact]
        public void TorchFlameIsBakedOverItsLoopWith24BytesAParticle()
        {
            var r = Torch().Value;
            Assert.Equal("ps", r.GetProperty("kind").GetString());
            Assert.Equal(0.6, r.GetProperty("life").GetDouble(), 4);
            Assert.Equal(25, r.GetProperty("rate").GetDouble(), 4);
            Assert.Equal(9, r.GetProperty("colOL").GetProperty("g").GetArrayLength());
            Assert.Equal("Cone", r.GetProperty("shape").GetProperty("type").GetString());
            Assert.Equal("add", r.GetProperty("mat").GetProperty("blend").GetString());
            var bake = r.GetProperty("bake");
            var counts = bake.GetProperty("counts").EnumerateArray().Select(c => c.GetInt32()).ToArray();
            // There are 60 frames of counts. At 25 a second with 0.6 s of life, about 15 particles
            // are alive at once, well within the 50 each frame is held to.
            Assert.Equal(60, counts.Length);
            Assert.True(counts.All(c => c > 0 && c <= 50));
            // Each particle takes 24 bytes per frame in the base64 data, so the decoded length is
            // the sum of the counts times 24.
            Assert.Equal(counts.Sum() * 24, Convert.FromBase64String(bake.GetProperty("data").GetString()).Length);
        }

        /// <summary>
        /// The rows show the order. _Mode decides first, so _Mode=1 gives alpha even with the 5/1
        /// factors that are additive elsewhere. Otherwise the two factors decide, so Custom/Fx with
        /// 5 and 1 gives add whatever its name. Names decide only when nothing is saved: "smoke"
        /// gives add and "dust_puff" gives alpha.
        /// </summary>
        [Theory]
        [InlineData("Particles/Standard Unlit", "_Mode=4 _SrcBlend=5 _DstBlend=10", "", "add")]
        [InlineData("Particles/Standard Unlit", "_Mode=6", "", "mul")]
        [InlineData("Particles/Standard Unlit", "_Mode=1 _DstBlend=1 _SrcBlend=5", "", "alpha")]
        [InlineData("Particles/Standard Unlit", "_SrcBlend=1 _DstBlend=10", "", "premul")]
        [InlineData("Custom/Fx", "_SrcBlend=5 _DstBlend=1", "smoke", "add")]
        [InlineData("Custom/Fx", "_SrcBlend=5 _DstBlend=10", "", "alpha")]
        [InlineData("Custom/Fx", "_SrcBlend=2 _DstBlend=0", "", "mul")]
        [InlineData("Custom/Fx", "_SrcBlend=5 _DstBlend=0", "", "add")]
        [InlineData("Lux/Particles", "_SrcBlend=1 _DstBlend=1", "", "alpha")]
        [InlineData("Custom/AddGlow", "", "smoke", "add")]
        [InlineData("Custom/Fx", "", "dust_puff", "alpha")]
        public void BlendFollowsModeThenFactorsThenNames(string shader, string saved, string names, string blend)
        {
            // "_Mode=4 _SrcBlend=5" becomes {"#_Mode": 4, "#_SrcBlend": 5}. The lookup is asked
            // with '#'-prefixed names and answers with the value in red, or null when nothing is
            // saved.
            var vals = saved.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('='))
                .ToDictionary(p => "#" + p[0], p => float.Parse(p[1]));
            var mat = new Material(Shader.Find(shader)) { name = "m" };
            Assert.Equal(blend, ParticleExport.Blend(mat, (m, p) => vals.TryGetValue(p, out var v) ? new Color(v, 0f, 0f) : (Color?)null, names));
        }

        [Theory]
        [InlineData("off", false)]
        [InlineData("none", false)]
        [InlineData("noEmission", false)]
        [InlineData("zeroRate", false)]
        [InlineData("trailOnly", true)]
        [InlineData("zeroRateCurve", true)]
        public void SystemsThatDrawOrEmitNothingAreLeftOut(string change, bool kept)
        {
            var r = Torch((ps, go) =>
            {
                var rend = ps.GetComponent<ParticleSystemRenderer>();
                var em = ps.emission;
                if (change == "off") rend.enabled = false;
                if (change == "none" || change == "trailOnly") rend.renderMode = ParticleSystemRenderMode.None;
                if (change == "trailOnly") ps.trails.enabled = true;
                if (change == "noEmission") em.enabled = false;
                if (change == "zeroRate") em.rateOverTime = 0f;
                // A curve that is 1 throughout, with a multiplier of 30, gives a rate of 30 even
                // though no plain constant is set, so the system must be kept and must bake
                // particles.
                if (change == "zeroRateCurve") em.rateOverTime = new ParticleSystem.MinMaxCurve(30f, AnimationCurve.Linear(0f, 1f, 1f, 1f));
            });
            Assert.Equal(kept, r.HasValue);
            if (change == "trailOnly") Assert.True(r.Value.TryGetProperty("trail", out _) && !r.Value.TryGetProperty("mat", out _));
            if (change == "zeroRateCurve") Assert.True(r.Value.GetProperty("bake").GetProperty("counts").EnumerateArray().Sum(c => c.GetInt32()) > 0);
        }

        /// <summary>
        /// go is scaled by 2 and the particle transform by local. Hierarchy multiplies the two (2 ×
        /// 3 = 6), Local takes only the particle's own 3 with a zero counted as 1, and Shape leaves
        /// the values at 1. With 6, size is 0.12 × 6 = 0.72 and radius is 0.24, while the 12 degree
        /// angle never changes.
        /// </summary>
        [Theory]
        [InlineData(ParticleSystemScalingMode.Hierarchy, 3f, 6f)]
        [InlineData(ParticleSystemScalingMode.Local, 3f, 3f)]
        [InlineData(ParticleSystemScalingMode.Local, 0f, 1f)]
        [InlineData(ParticleSystemScalingMode.Shape, 3f, 1f)]
        public void ScaleGrowsSizesAndRadiusButNotAngles(ParticleSystemScalingMode mode, float local, float scale)
        {
            var r = Torch((ps, go) =>
            {
                ps.main.scalingMode = mode;
                go.transform.localScale = Vector3.one * 2f;
                ps.transform.localScale = Vector3.one * local;
            }).Value;
            var sh = r.GetProperty("shape");
            Assert.Equal(scale, r.GetProperty("scale").GetDouble(), 3);
            Assert.Equal(0.12 * scale, r.GetProperty("size").GetDouble(), 3);
            Assert.Equal(0.8 * scale, r.GetProperty("speed").GetDouble(), 3);
            Assert.Equal(0.04 * scale, sh.GetProperty("radius").GetDouble(), 3);
            Assert.Equal(12, sh.GetProperty("angle").GetDouble(), 3);
        }
    }
}
