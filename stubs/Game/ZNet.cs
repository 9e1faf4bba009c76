// Stand-in for the game's ZNet: the network clock, advanced by the host's frames, and the list of online players.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    private double m_netTime;

    private void Awake() { instance = this; }
    private void Update() { m_netTime += Time.deltaTime; }

    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double seconds) { m_netTime = seconds; }
    public List<PlayerInfo> GetPlayerList() => m_players;
}
