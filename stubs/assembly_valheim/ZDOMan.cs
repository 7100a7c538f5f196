// Stand-in for the game's ZDOMan: creates, finds and forgets the ZDOs of the world.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    private static ZDOMan s_instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_instance = this;
    }

    public static ZDOMan instance => s_instance;

    internal long CreatorOverride { get; set; }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public int NrOfObjects()
    {
        return m_objectsByID.Count;
    }

    internal ZDO CreateNewZDO(Vector3 position)
    {
        long creator = CreatorOverride != 0L ? CreatorOverride : m_sessionID;
        ZDO zdo = new ZDO(new ZDOID(creator, m_nextUid++), creator, position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        zdo.Valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}
