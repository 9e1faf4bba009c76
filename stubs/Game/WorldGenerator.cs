// Stand-in for the game's WorldGenerator and BiomeSector: biomes laid out by a plain rule of position.
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    // Zones that force an environment, set by the host.
    public List<AltBiome> m_altBiomes = new List<AltBiome>();
    private const float Ring = 1000f, Reach = 10000f, Shift = 4000f;
    private static readonly Heightmap.Biome[] rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands
    };

    public WorldGenerator() { instance = this; }

    // Ashlands and Deep North first; else rings 1000 m wide round (0,0): Meadows, Black Forest,
    // Swamp, Mountain, Plains, Mistlands; Ocean from 6000 m out.
    public Heightmap.Biome GetBiome(Vector3 pos)
    {
        if (IsAshlands(pos.x, pos.z)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(pos.x, pos.z)) return Heightmap.Biome.DeepNorth;
        var ring = (int)(Mathf.Sqrt(pos.x * pos.x + pos.z * pos.z) / Ring);
        return ring < rings.Length ? rings[ring] : Heightmap.Biome.Ocean;
    }

    // The sector's alt biomes are the zones whose circle (on x and z) holds pos.
    public BiomeSector GetBiomeSector(Vector3 pos, bool approximate)
    {
        var alts = new List<AltBiome>();
        foreach (var a in m_altBiomes)
        {
            float dx = pos.x - a.m_center.x, dz = pos.z - a.m_center.z;
            if (dx * dx + dz * dz < a.m_radius * a.m_radius) alts.Add(a);
        }
        return new BiomeSector(alts, GetBiome(pos));
    }

    // South of the centre and more than 10000 m from (0, 4000): from z = -6000 on the z axis.
    public static bool IsAshlands(float x, float z) => z < 0f && x * x + (z - Shift) * (z - Shift) > Reach * Reach;

    // North of the centre and more than 10000 m from (0, -4000): from z = 6000 on the z axis.
    public static bool IsDeepnorth(float x, float z) => z > 0f && x * x + (z + Shift) * (z + Shift) > Reach * Reach;
}

public class AltBiome
{
    public Vector3 m_center;
    public float m_radius;
    public string m_forceEnvironment;
}

public class BiomeSector
{
    public Heightmap.Biome m_biome;
    public List<AltBiome> AltBiomes;

    public BiomeSector(List<AltBiome> altBiomes, Heightmap.Biome biome)
    {
        AltBiomes = altBiomes ?? new List<AltBiome>();
        m_biome = biome;
    }
}
