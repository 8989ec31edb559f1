// Stand-in for Valheim's Heightmap, WorldGenerator, EffectList and TimedDestruction (game not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;
}

// The world's biomes: all Meadows unless a test puts a spot elsewhere.
public class WorldGenerator
{
    public static WorldGenerator instance { get; } = new WorldGenerator();
    public static Func<Vector3, Heightmap.Biome> BiomeOverride;   // stand-in: set by tests, null = Meadows everywhere

    public Heightmap.Biome GetBiome(Vector3 point) => BiomeOverride != null ? BiomeOverride(point) : Heightmap.Biome.Meadows;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns every enabled effect (of the variant, when both name one) at the spot.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_scale) go.transform.localScale = Vector3.one * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Removes its object a while after it wakes (effects).
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Awake() { UnityEngine.Object.Destroy(gameObject, m_timeout); }
}
