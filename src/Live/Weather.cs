/*
 * Works out which weather environment and wind apply at a given world position and the current
 * world clock. It repeats the game's weighted pick, seeded from the time period, and then applies
 * the override rules. It also serves two JSON strings: a table of every environment setup's
 * lighting, fog and colours that is built once, and a per-biome forecast for the next six periods
 * that is rebuilt when the period changes. At and ForecastJson both reseed Unity's global RNG and
 * restore its state in a finally block. Name turns raw setup names into readable labels for both
 * and caches them in a shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MuninMap.Util;
using UnityEngine;

namespace MuninMap.Live
{
    // Mirror of the game's environment selection, evaluated for an arbitrary position and the
    // world clock rather than for the local player.
    internal static class Weather
    {
        /// <summary>
        /// Result of At: name is the readable label from Name, windDeg is a direction wrapped into
        /// 0..360, and wind is a strength clamped to 0.05..1.
        /// </summary>
        public struct Now { public string name; public float windDeg; public float wind; }

        /// <summary>
        /// Stays null until EnvironmentsJson first finds the manager with its environment list, and
        /// is never rebuilt after that.
        /// </summary>
        private static string environmentsJson;

        /// <summary>
        /// Returns false, with now left at its default, when any manager is missing, when no
        /// environment can be resolved, or when anything throws.
        /// </summary>
        public static bool At(Vector3 pos, out Now now)
        {
            now = default(Now);
            EnvMan m = EnvMan.instance;
            WorldGenerator wg = WorldGenerator.instance;
            if (m == null || wg == null || ZNet.instance == null) return false;
            // The time is truncated to whole seconds, and the same value drives both the seed
            // period and the wind octaves.
            long t = (long)ZNet.instance.GetTimeSeconds();
            // SelectWeightedEnvironment draws from Unity's global RNG, so seed it the same way
            // the game does (InitState(time/duration)) and put the real state back afterwards
            // rather than leaving the random sequence advanced by a polling client.
            UnityEngine.Random.State rs = UnityEngine.Random.state;
            try
            {
                EnvSetup env = null;
                BiomeSector s = wg.GetBiomeSector(pos, false);
                List<EnvEntry> available = s != null ? m.GetAvailableEnvironments(s) : null;
                if (available != null && available.Count > 0)
                {
                    // The seed is the period index, so every call inside one period picks the same
                    // environment; for example t=2500 with a duration of 600 seeds 4. Math.Max
                    // keeps a zero or negative duration from dividing by zero.
                    UnityEngine.Random.InitState((int)(t / Math.Max(1L, m.m_environmentDuration)));
                    env = m.SelectWeightedEnvironment(available);
                    // These location flags are applied after the weighted pick and regardless of
                    // its result; if several entries match, the last one in the list wins.
                    bool ashlands = WorldGenerator.IsAshlands(pos.x, pos.z);
                    bool deepnorth = WorldGenerator.IsDeepnorth(pos.x, pos.z);
                    foreach (EnvEntry e in available)
                    {
                        if (e.m_ashlandsOverride && ashlands) env = e.m_env;
                        if (e.m_deepnorthOverride && deepnorth) env = e.m_env;
                    }
                }
                // Overrides replace env itself rather than just the wind.
                try
                {
                    // The override comes back as a setup name; an empty name, or one GetEnv cannot
                    // resolve, leaves env unchanged.
                    string ov = Override(pos, s, wg);
                    EnvSetup o = string.IsNullOrEmpty(ov) ? null : m.GetEnv(ov);
                    if (o != null) env = o;
                }
                catch { /* a failing override leaves the weighted choice in place */ }
                // env is still null only when the sector offered no environments and no override
                // applied.
                if (env == null) return false;
                // Wind from the same four octaves EnvMan uses; the weight is already 0..1 and
                // lerps between the setup's minimum and maximum.
                float noise = 0f, weight = 0.5f;
                m.AddWindOctave(t, 1, ref noise, ref weight);
                m.AddWindOctave(t, 2, ref noise, ref weight);
                m.AddWindOctave(t, 4, ref noise, ref weight);
                m.AddWindOctave(t, 8, ref noise, ref weight);
                // The summed noise is read as radians and wrapped, so -1 rad gives -57.3° and then
                // 302.7°.
                now.windDeg = Mathf.Repeat(noise * Mathf.Rad2Deg, 360f);
                // The 0.05 floor means the reported strength is never zero, even when the setup's
                // minimum is lower.
                now.wind = Mathf.Clamp(Mathf.Lerp(env.m_windMin, env.m_windMax, weight), 0.05f, 1f);
                now.name = Name(env.m_name);
                return true;
            }
            catch { return false; }
            finally { UnityEngine.Random.state = rs; }
        }

        // Environment override order: a random event's forced environment inside its area and
        // biome, then alt-biome, then persistent events.
        private static string Override(Vector3 pos, BiomeSector sector, WorldGenerator wg)
        {
            // The first rule that matches decides the result, and later sources are not consulted.
            RandEventSystem re = RandEventSystem.instance;
            RandomEvent current = re?.GetCurrentRandomEvent();
            // A random event only counts when it names an environment, pos is inside its area, and
            // the biome at pos overlaps the event's biome mask.
            if (current != null
                && !string.IsNullOrEmpty(current.m_forceEnvironment)
                && re.IsInsideRandomEventArea(current, pos)
                && (wg.GetBiome(pos) & current.m_biome) != Heightmap.Biome.None)
                return current.m_forceEnvironment;

            // The first alt-biome that forces an environment wins.
            if (sector?.AltBiomes != null)
                foreach (var ab in sector.AltBiomes)
                    if (ab != null && !string.IsNullOrEmpty(ab.m_forceEnvironment))
                        return ab.m_forceEnvironment;

            PersistentEventSystem pe = PersistentEventSystem.instance;
            if (pe?.m_activePersistentEvents?.list != null)
                foreach (PersistentEventSystem.ActivePersistentEvent ev in pe.m_activePersistentEvents.list)
                {
                    if (ev == null) continue;
                    float d = (ev.position - pos).sqrMagnitude;
                    // The first persistent event whose radius strictly contains pos ends the
                    // search, even if its source returns null and so yields no override.
                    if (d < ev.radius * ev.radius) return ev.Source?.GetEnvironmentOverride(pos);
                }
            return null;
        }

        // Lighting, fog and palette colours of every environment setup, per phase. Built once
        // and cached for the life of the process.
        public static string EnvironmentsJson()
        {
            if (environmentsJson != null) return environmentsJson;
            EnvMan m = EnvMan.instance;
            // This fallback is not cached, so a later call retries once the manager exists.
            if (m == null || m.m_environments == null) return "{}";
            JsonWriter j = new JsonWriter(8192);
            // Writes one colour as [r,g,b] with three decimals; alpha is dropped.
            void C(string key, Color c)
            {
                j.Key(key).BeginArray().Value(c.r, 3).Value(c.g, 3).Value(c.b, 3).End();
            }
            // Writes the four phase colours in a fixed order: night, morning, day, evening.
            void Q(string key, Color night, Color morning, Color day, Color evening)
            {
                j.Key(key).BeginArray().Raw(Arr(night)).Raw(Arr(morning)).Raw(Arr(day)).Raw(Arr(evening)).End();
            }
            j.BeginObject();
            foreach (EnvSetup e in m.m_environments)
            {
                // Setups without a name are skipped because the name is the object key.
                if (e == null || string.IsNullOrEmpty(e.m_name)) continue;
                j.Key(e.m_name).BeginObject()
                    .Prop("dark", e.m_alwaysDark)
                    .Prop("lightDay", e.m_lightIntensityDay, 3)
                    .Prop("lightNight", e.m_lightIntensityNight, 3)
                    .Prop("sunAngle", e.m_sunAngle, 2);
                C("ambDay", e.m_ambColorDay);
                C("ambNight", e.m_ambColorNight);
                Q("sun", e.m_sunColorNight, e.m_sunColorMorning, e.m_sunColorDay, e.m_sunColorEvening);
                Q("fog", e.m_fogColorNight, e.m_fogColorMorning, e.m_fogColorDay, e.m_fogColorEvening);
                Q("fogSun", e.m_fogColorSunNight, e.m_fogColorSunMorning, e.m_fogColorSunDay, e.m_fogColorSunEvening);
                j.Key("fogDensity").BeginArray()
                    .Value(e.m_fogDensityNight, 4).Value(e.m_fogDensityMorning, 4)
                    .Value(e.m_fogDensityDay, 4).Value(e.m_fogDensityEvening, 4).End();
                j.End();
            }
            j.End();
            return environmentsJson = j.ToString();
        }

        /// <summary>
        /// Formats to at most three decimals and drops trailing zeros, so 0.5 gives "0.5" and 1
        /// gives "1". The invariant culture keeps the decimal point a dot.
        /// </summary>
        private static string Arr(Color c)
        {
            return "[" + c.r.ToString("0.###", CultureInfo.InvariantCulture)
                 + "," + c.g.ToString("0.###", CultureInfo.InvariantCulture)
                 + "," + c.b.ToString("0.###", CultureInfo.InvariantCulture) + "]";
        }

        /// <summary>
        /// Cache for Name, keyed by the raw setup name.
        /// </summary>
        private static readonly Dictionary<string, string> pretty = new Dictionary<string, string>();
        // Per-biome forecast over the next periods, using the same seeding as At.
        private static string forecastJson = "null";
        /// <summary>
        /// Starts at -1 so the first call with the managers present always builds the forecast.
        /// </summary>
        private static long forecastPeriod = -1L;
        private const int ForecastPeriods = 6;

        private static readonly KeyValuePair<Heightmap.Biome, string>[] forecastBiomes = new[] {
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Meadows, "Meadows"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.BlackForest, "Black Forest"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Swamp, "Swamp"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Mountain, "Mountains"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Plains, "Plains"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Mistlands, "Mistlands"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.AshLands, "Ashlands"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.DeepNorth, "Deep North"),
            new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Ocean, "Ocean") };

        public static string ForecastJson()
        {
            EnvMan m = EnvMan.instance;
            if (m == null || ZNet.instance == null) return forecastJson;
            // Rebuilt only when the environment period changes.
            long dur = Math.Max(1L, m.m_environmentDuration);
            // Index of the current period, worked out the same way as At's seed.
            long first = (long)ZNet.instance.GetTimeSeconds() / dur;
            if (first == forecastPeriod) return forecastJson;
            // SelectWeightedEnvironment draws from Unity's global RNG; restore it afterwards.
            UnityEngine.Random.State rs = UnityEngine.Random.state;
            try
            {
                JsonWriter j = new JsonWriter(1024);
                // start is the period's opening second; for example, time 2500 with dur 600 gives
                // first 4 and start 2400.
                j.BeginObject().Prop("start", first * dur).Prop("period", dur).Key("biomes").BeginArray();
                foreach (KeyValuePair<Heightmap.Biome, string> bm in forecastBiomes)
                {
                    // The sector is built from just the biome, so the lookup ignores any position.
                    List<EnvEntry> list = m.GetAvailableEnvironments(new BiomeSector(null, bm.Key));
                    if (list == null || list.Count == 0) continue;
                    list = new List<EnvEntry>(list);   // GetAvailableEnvironments returns its own m_envList
                    j.BeginObject().Prop("biome", bm.Value).Key("weather").BeginArray();
                    List<string> raw = new List<string>();
                    for (int i = 0; i < ForecastPeriods; i++)
                    {
                        // Seeding with first+i reproduces At's weighted pick for period first+i.
                        // It leaves out At's positional overrides, and the location flags are
                        // tested against the biome itself instead of a position.
                        UnityEngine.Random.InitState((int)(first + i));
                        EnvSetup sel = m.SelectWeightedEnvironment(list);
                        foreach (EnvEntry e in list)
                        {
                            if (e.m_ashlandsOverride && bm.Key == Heightmap.Biome.AshLands) sel = e.m_env;
                            if (e.m_deepnorthOverride && bm.Key == Heightmap.Biome.DeepNorth) sel = e.m_env;
                        }
                        // The readable and raw arrays stay index-aligned, and an empty string
                        // marks a period with no selection.
                        j.Value(sel != null ? Name(sel.m_name) : "");
                        raw.Add(sel != null ? sel.m_name : "");
                    }
                    j.End();
                    // Raw setup names alongside so the page can look one up for the Now chip's
                    // colour without reversing the pretty-printer.
                    j.Key("env").BeginArray();
                    foreach (string e in raw) j.Value(e);
                    j.End().End();
                }
                j.End().End();
                // The period is recorded only after a successful build, so a failed build is
                // retried on the next call while the previous text, or "null", is served.
                forecastJson = j.ToString();
                forecastPeriod = first;
            }
            catch { /* keep the last forecast */ }
            finally { UnityEngine.Random.state = rs; }
            return forecastJson;
        }

        // Readable form of an environment setup name, cached per name.
        private static string Name(string env)
        {
            // For example, "Twilight_SnowStorm" loses its prefix and becomes "Snowstorm", and
            // "LightRain" becomes "Light rain".
            if (string.IsNullOrEmpty(env)) return "";
            string hit;
            if (pretty.TryGetValue(env, out hit)) return hit;
            string s = env;
            string[] prefixes = { "Twilight_", "Mistlands_", "Ashlands_", "DeepNorth_", "Heath " };
            // Prefixes are tested in this order on the shrinking string, so a name carrying two of
            // them in this order loses both.
            for (int i = 0; i < prefixes.Length; i++)
                if (s.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase)) s = s.Substring(prefixes[i].Length);
            s = s.Replace("DeepForest", "Forest").Replace("SnowStorm", "Snowstorm").Replace("ThunderStorm", "Thunderstorm").Replace('_', ' ');
            // A space goes before each capital that follows a lower-case letter; everything but
            // the first letter is lower-cased.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (i > 0 && char.IsUpper(ch) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(sb.Length == 0 ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
            }
            // Trim removes spaces left where leading or trailing underscores were turned into
            // spaces.
            s = sb.ToString().Trim();
            // No capital marks the word break here, so the spacing rule above cannot split it.
            if (s == "Ashrain") s = "Ash rain";
            pretty[env] = s;
            return s;
        }
    }
}
