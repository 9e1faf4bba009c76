// Stand-in for the game's PersistentEventSystem: the active long-lived events, each a circle with a source.
using System.Collections.Generic;
using UnityEngine;

public class PersistentEvent
{
    public string m_name = "";
    public string m_forceEnvironment;

    public string GetEnvironmentOverride(Vector3 pos) => m_forceEnvironment;
}

public class PersistentEventSystem : MonoBehaviour
{
    public class ActivePersistentEvent
    {
        public Vector3 position;
        public float radius;
        public PersistentEvent Source;
    }

    public class ActiveEvents
    {
        public List<ActivePersistentEvent> list = new List<ActivePersistentEvent>();
    }

    public static PersistentEventSystem instance;
    public ActiveEvents m_activePersistentEvents = new ActiveEvents();

    private void Awake() { instance = this; }
}
