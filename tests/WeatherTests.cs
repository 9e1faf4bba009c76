/*
 * Checks the weather code in two ways. The /environments.json and /forecast.json routes are
 * compared with EnvMan's own data, and Weather.At is read at fixed spots while overrides and net
 * time change. Tests that move net time or add events, alt biomes or biome entries restore them in
 * finally, since the world is shared. One test also pins the forecast's period and caching, and
 * checks that neither call moves UnityEngine.Random's state.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using MuninMap.Live;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("world")]
    public class WeatherTests
    {
        private readonly WorldFixture world;
        public WeatherTests(WorldFixture world) { this.world = world; }

        /// <summary>
        /// Spots the tests treat as lying in Meadows and in the Black Forest.
        /// </summary>
        private static readonly Vector3 Meadow = new Vector3(300f, 30f, 200f), Forest = new Vector3(1200f, 40f, -600f);

        /// <summary>
        /// Gives null when Weather.At reports no weather for the position.
        /// </summary>
        private static string At(Vector3 pos) => Weather.At(pos, out var now) ? now.name : null;

        /// <summary>
        /// Gives the i-th readable weather name of the named biome in a parsed forecast.
        /// </summary>
        private static string W(JsonElement f, string biome, int i) => f.GetProperty("biomes").EnumerateArray()
            .First(b => b.GetProperty("biome").GetString() == biome).GetProperty("weather")[i].GetString();

        private static void Rgb(Color c, JsonElement a)
        {
            Assert.Equal(3, a.GetArrayLength());
            // Each channel must be within 0.0006.
            Assert.Equal(c.r, a[0].GetDouble(), 0.0006); Assert.Equal(c.g, a[1].GetDouble(), 0.0006); Assert.Equal(c.b, a[2].GetDouble(), 0.0006);
        }

        [Fact]
        public void EnvironmentsRouteGivesEverySetupByRawNameWithLightingFogAndColours()
        {
            var (status, body) = world.Get("/environments.json");
            Assert.Equal(HttpStatusCode.OK, status);
            var root = JsonDocument.Parse(body).RootElement;
            var envs = EnvMan.instance.m_environments;
            // Keys are the raw environment names, in the same order as EnvMan's list.
            Assert.Equal(envs.Select(e => e.m_name), root.EnumerateObject().Select(p => p.Name));
            Assert.True(root.GetProperty("Mistlands_clear").GetProperty("dark").GetBoolean());
            var s = envs.First(e => e.m_name == "Heath clear");
            var j = root.GetProperty(s.m_name);
            Assert.False(j.GetProperty("dark").GetBoolean());
            Assert.Equal(1.2, j.GetProperty("lightDay").GetDouble());
            Assert.Equal(0.2, j.GetProperty("lightNight").GetDouble());
            Assert.Equal(60, j.GetProperty("sunAngle").GetDouble());
            Rgb(s.m_ambColorDay, j.GetProperty("ambDay"));
            Rgb(s.m_ambColorNight, j.GetProperty("ambNight"));
            // The indices tie array slots to times of day: sun slot 2 is the day colour, fog slot
            // 0 the night colour and fogSun slot 3 the evening colour.
            Rgb(s.m_sunColorDay, j.GetProperty("sun")[2]);
            Rgb(s.m_fogColorNight, j.GetProperty("fog")[0]);
            Rgb(s.m_fogColorSunEvening, j.GetProperty("fogSun")[3]);
            Assert.Equal(new[] { 0.02, 0.01, 0.005, 0.01 }, j.GetProperty("fogDensity").EnumerateArray().Select(d => d.GetDouble()));
        }

        [Fact]
        public void ForecastRouteGivesSixReadableAndRawNamesForEachBiomeWithEnvironments()
        {
            world.Frames(11);
            var t = (long)ZNet.instance.GetTimeSeconds();
            var f = JsonDocument.Parse(world.Get("/forecast.json").body).RootElement;
            // start must be a multiple of 666 and at most 668 seconds behind the net time read
            // just before the request.
            var start = f.GetProperty("start").GetInt64();
            Assert.Equal(666, f.GetProperty("period").GetInt64());
            Assert.Equal(0, start % 666);
            Assert.InRange(t - start, 0, 668);
            var biomes = f.GetProperty("biomes").EnumerateArray().ToArray();
            Assert.Equal(new[] { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" },
                biomes.Select(b => b.GetProperty("biome").GetString()));
            // Biome i in the route is compared with EnvMan's biome i, so the order must match.
            // Each biome has six readable names and six raw names, drawn from that biome's own
            // entries.
            for (var i = 0; i < biomes.Length; i++)
            {
                var names = EnvMan.instance.m_biomes[i].m_environments.Select(e => e.m_environment).ToList();
                Assert.Equal(6, biomes[i].GetProperty("weather").GetArrayLength());
                Assert.Equal(6, biomes[i].GetProperty("env").GetArrayLength());
                Assert.All(biomes[i].GetProperty("env").EnumerateArray(), e => Assert.Contains(e.GetString(), names));
            }
            // Swamp is all "Swamp rain" in readable names, and Ashlands all "Ashlands_ashrain" in
            // raw names.
            Assert.All(biomes[2].GetProperty("weather").EnumerateArray(), w => Assert.Equal("Swamp rain", w.GetString()));
            Assert.All(biomes[6].GetProperty("env").EnumerateArray(), w => Assert.Equal("Ashlands_ashrain", w.GetString()));
        }

        [Fact]
        public void WindDirectionIsWrappedInto0To360()
        {
            var z = ZNet.instance; var old = z.GetTimeSeconds();
            try
            {
                // Takes twenty samples at the forest spot, from t = 0 to 5700 in steps of 300.
                for (var t = 0; t < 6000; t += 300)
                {
                    z.SetNetTime(t);
                    Assert.True(Weather.At(Forest, out var now));
                    Assert.InRange(now.windDeg, 0f, 359.99f);
                }
            }
            finally { z.SetNetTime(old); }
        }

        [Fact]
        public void DeepNorthOverridesFarNorthAtNormalHeight()
        {
            var z = ZNet.instance; var old = z.GetTimeSeconds();
            try
            {
                for (var k = 0; k < 6; k++)
                {
                    // Takes one sample five seconds into each of six 666-second periods, at z =
                    // 7000 and ordinary height.
                    z.SetNetTime(k * 666 + 5);
                    Assert.True(Weather.At(new Vector3(0f, 30f, 7000f), out var now));
                    Assert.Equal("Snowstorm", now.name);
                    Assert.InRange(now.wind, 0.6f, 1f);
                }
            }
            finally { z.SetNetTime(old); }
        }

        [Fact]
        public void OverridesGoEventThenAltBiomeThenFirstHoldingPersistentEventAndLastFlaggedEntry()
        {
            var pe = PersistentEventSystem.instance.m_activePersistentEvents.list;
            var alts = WorldGenerator.instance.m_altBiomes;
            var re = RandEventSystem.instance; var oldEv = re.GetCurrentRandomEvent();
            var ash = EnvMan.instance.m_biomes.First(b => b.m_biome == Heightmap.Biome.AshLands).m_environments;
            // A zero-weight Snow entry flagged as an Ashlands override. It must still win at z =
            // -7000, so a flagged entry is chosen whatever its weight.
            var extra = new EnvEntry { m_environment = "Snow", m_env = EnvMan.instance.GetEnv("Snow"), m_weight = 0f, m_ashlandsOverride = true };
            PersistentEventSystem.ActivePersistentEvent Ev(Vector3 p, string env) =>
                new PersistentEventSystem.ActivePersistentEvent { position = p, radius = 50f, Source = new PersistentEvent { m_forceEnvironment = env } };
            try
            {
                ash.Add(extra);
                Assert.Equal("Snow", At(new Vector3(0f, 30f, -7000f)));
                // The first event is 200 away with radius 50, so it does not cover the spot. Of
                // the two events that do, the first added (Rain) wins over the later Snow.
                pe.Add(Ev(Meadow + new Vector3(200f, 0f, 0f), "Snow"));
                pe.Add(Ev(Meadow, "Rain"));
                pe.Add(Ev(Meadow, "Snow"));
                Assert.Equal("Rain", At(Meadow));
                // A forced alt biome at the spot then beats the persistent events.
                alts.Add(new AltBiome { m_center = Meadow, m_radius = 50f, m_forceEnvironment = "SwampRain" });
                Assert.Equal("Swamp rain", At(Meadow));
                var ev = new RandomEvent { m_forceEnvironment = "ThunderStorm", m_biome = Heightmap.Biome.BlackForest };
                // The random event applies only when its biome flags include the spot's biome.
                // With Black Forest alone the alt biome's weather stays, and once Meadows is added
                // Thunderstorm wins.
                re.SetRandomEvent(ev, Meadow);
                Assert.Equal("Swamp rain", At(Meadow));
                ev.m_biome = Heightmap.Biome.Swamp | Heightmap.Biome.Meadows;
                Assert.Equal("Thunderstorm", At(Meadow));
                // 120 away, outside the 50 radii, none of the overrides hold and ordinary meadow
                // weather is expected.
                Assert.Contains(At(Meadow + new Vector3(120f, 0f, 0f)), new[] { "Clear", "Misty", "Light rain" });
            }
            finally
            {
                ash.Remove(extra); pe.Clear(); alts.Clear();
                // Restores the previous random event at its own position, or at the origin when
                // there was none.
                re.SetRandomEvent(oldEv, oldEv?.m_pos ?? default);
            }
        }

        [Fact]
        public void ForecastAgreesWithAtIsKeptWithinItsPeriodAndNeitherMovesTheRandomState()
        {
            var z = ZNet.instance; var old = z.GetTimeSeconds();
            try
            {
                // At 66610 the period starts at 66600, the largest multiple of 666 not above it.
                z.SetNetTime(66610);
                UnityEngine.Random.InitState(42);
                var rs = UnityEngine.Random.state;
                var a = Weather.ForecastJson();
                // Building the forecast must leave the random state as it was.
                Assert.Equal(rs, UnityEngine.Random.state);
                var f = JsonDocument.Parse(a).RootElement;
                Assert.Equal(66600, f.GetProperty("start").GetInt64());
                // 67265 is still inside the period 66600 to 67265, so the very same string
                // instance must come back.
                z.SetNetTime(67265);
                Assert.Same(a, Weather.ForecastJson());
                for (var i = 0; i < 6; i++)
                {
                    // One second into each of the six periods, At must give the forecast's slot
                    // for both spots.
                    z.SetNetTime(66600 + 666 * i + 1);
                    Assert.Equal(W(f, "Meadows", i), At(Meadow));
                    Assert.Equal(W(f, "Black Forest", i), At(Forest));
                }
                Assert.Equal(rs, UnityEngine.Random.state);
                // The last time set was 66600 + 666 * 5 + 1, so the forecast now starts at 69930.
                Assert.Equal(66600 + 666 * 5, JsonDocument.Parse(Weather.ForecastJson()).RootElement.GetProperty("start").GetInt64());
            }
            finally { z.SetNetTime(old); }
        }

        [Theory]
        [InlineData("LightRain", "Light rain")]
        [InlineData("DeepForest_Mist", "Forest mist")]
        [InlineData("Ashlands_ashrain", "Ash rain")]
        public void ReadableNames(string raw, string name)
        {
            // Forcing the raw name through an alt biome at the meadow spot shows the readable name
            // At reports for it.
            var alt = new AltBiome { m_center = Meadow, m_radius = 50f, m_forceEnvironment = raw };
            WorldGenerator.instance.m_altBiomes.Add(alt);
            try { Assert.Equal(name, At(Meadow)); }
            finally { WorldGenerator.instance.m_altBiomes.Remove(alt); }
        }
    }
}
