// Stand-in for the game's RandEventSystem and RandomEvent: the one current event and its area.
using UnityEngine;

public class RandomEvent
{
    public string m_name = "";
    public string m_forceEnvironment = "";
    public Heightmap.Biome m_biome;
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private RandomEvent m_randomEvent;

    private void Awake() { instance = this; }

    // The host starts an event at pos, or ends it with null.
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) ev.m_pos = pos;
        m_randomEvent = ev;
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    public bool IsInsideRandomEventArea(RandomEvent ev, Vector3 pos)
    {
        float dx = pos.x - ev.m_pos.x, dz = pos.z - ev.m_pos.z;
        return dx * dx + dz * dz <= ev.m_eventRange * ev.m_eventRange;
    }
}
