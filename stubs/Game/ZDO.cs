// Stand-in for the game's ZDOID, ZDOMan and ZDO: networked objects as named values under an id.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() * 31 + (int)ID;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private readonly long sessionID;
    private uint next;

    public ZDOMan(long sessionID = 1L) { this.sessionID = sessionID; instance = this; }

    /// <summary>
    /// The position argument is ignored and never stored on the new ZDO here, whereas the game's
    /// ZDOMan gives the object it creates that position.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position)
    {
        var z = new ZDO { m_uid = new ZDOID(sessionID, ++next) };
        objects[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out var z) ? z : null;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public void Set(string name, int value) { values[name] = value; }
    public void Set(string name, Vector3 value) { values[name] = value; }
    public int GetInt(string name, int defaultValue = 0) => values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => values.TryGetValue(name, out var v) && v is Vector3 p ? p : defaultValue;
}
