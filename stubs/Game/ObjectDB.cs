// Stand-in for the game's ObjectDB, ZNetScene and ZNetView: the item and prefab lists, looked up by name or name hash.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var g in m_items) if (g != null && g.name == name) return g;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (var g in m_items) if (g != null && g.name.GetStableHashCode() == hash) return g;
        return null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name)
    {
        foreach (var g in m_prefabs) if (g != null && g.name == name) return g;
        return null;
    }
}

public class ZNetView : MonoBehaviour
{
    // While set, new instances skip network registration (nothing here registers anyway).
    public static bool m_forceDisableInit;
}
