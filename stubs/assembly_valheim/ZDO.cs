// Stand-in for the game's ZDO: a networked object's data, values kept by int key, with an owner and a position.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    internal ZDO(ZDOID uid, long owner, Vector3 position)
    {
        m_uid = uid;
        m_owner = owner;
        m_position = position;
    }

    internal bool Valid { get; set; } = true;

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    }

    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        m_ints[hash] = value;
    }

    public void Set(int hash, long value)
    {
        m_longs[hash] = value;
    }

    internal void SetFloat(int hash, float value)
    {
        m_floats[hash] = value;
    }

    internal float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    }

    internal void SetString(int hash, string value)
    {
        m_strings[hash] = value;
    }

    internal string GetString(int hash, string defaultValue = "")
    {
        return m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    internal void SetOwner(long uid)
    {
        m_owner = uid;
    }

    internal bool IsOwner()
    {
        return m_owner == ZNet.GetUID();
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
    }

    internal Vector3 GetPosition()
    {
        return m_position;
    }
}
