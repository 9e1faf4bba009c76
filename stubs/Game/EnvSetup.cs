// Stand-in for the game's EnvSetup, EnvEntry and BiomeEnvSetup: plain data describing environments and where they occur.
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public bool m_alwaysDark;
    public float m_lightIntensityDay = 1f, m_lightIntensityNight;
    public float m_sunAngle = 60f;
    public Color m_ambColorDay, m_ambColorNight;
    public Color m_sunColorNight, m_sunColorMorning, m_sunColorDay, m_sunColorEvening;
    public Color m_fogColorNight, m_fogColorMorning, m_fogColorDay, m_fogColorEvening;
    public Color m_fogColorSunNight, m_fogColorSunMorning, m_fogColorSunDay, m_fogColorSunEvening;
    public float m_fogDensityNight, m_fogDensityMorning, m_fogDensityDay, m_fogDensityEvening;
    public float m_windMin, m_windMax = 1f;
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride, m_deepnorthOverride;
}

public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
