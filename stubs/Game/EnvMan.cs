// Stand-in for the game's EnvMan: the environment setups, the lists of them per biome, the weighted pick and the wind.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public long m_environmentDuration = 666L;
    private const double WindPeriod = 600.0;

    private void Awake() { instance = this; }

    public void AppendEnvironment(EnvSetup env) { m_environments.Add(env); }

    // Entries are resolved by name against the setups appended so far.
    public void AppendBiomeSetup(BiomeEnvSetup biome)
    {
        foreach (var e in biome.m_environments) e.m_env = GetEnv(e.m_environment);
        m_biomes.Add(biome);
    }

    public EnvSetup GetEnv(string name)
    {
        foreach (var e in m_environments) if (e != null && e.m_name == name) return e;
        return null;
    }

    // The first biome setup for the sector's biome; its own list, the same object every call.
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        if (sector == null) return null;
        foreach (var b in m_biomes) if (b != null && b.m_biome == sector.m_biome) return b.m_environments;
        return null;
    }

    // Each entry wins with a chance of its weight over the total, drawn from Unity's global RNG.
    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        if (environments == null || environments.Count == 0) return null;
        var total = 0f;
        foreach (var e in environments) total += e.m_weight;
        var r = Random.Range(0f, total);
        foreach (var e in environments)
        {
            if (r < e.m_weight) return e.m_env;
            r -= e.m_weight;
        }
        return environments[environments.Count - 1].m_env;
    }

    // One octave of wind: higher octaves change faster and weigh less. The angle (radians) turns by
    // up to PI/octave; the intensity moves toward a 0..1 noise by 1/octave, so it stays in 0..1.
    public void AddWindOctave(long timeSec, int octave, ref float angle, ref float intensity)
    {
        var t = (float)(timeSec * (double)octave / WindPeriod);
        angle += (Mathf.PerlinNoise(t, octave * 7.31f) * 2f - 1f) * Mathf.PI / octave;
        intensity = Mathf.Clamp01(Mathf.Lerp(intensity, Mathf.PerlinNoise(octave * 3.17f, t), 1f / octave));
    }
}
