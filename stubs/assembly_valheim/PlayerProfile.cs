// Stand-in for the game's PlayerProfile: the bed (custom) spawn point and the home point kept for the local player.
using UnityEngine;

public class PlayerProfile
{
    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint = Vector3.zero;
    private Vector3 m_homePoint = Vector3.zero;

    public bool HaveCustomSpawnPoint()
    {
        return m_haveCustomSpawnPoint;
    }

    public Vector3 GetCustomSpawnPoint()
    {
        return m_customSpawnPoint;
    }

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_haveCustomSpawnPoint = true;
        m_customSpawnPoint = point;
    }

    public Vector3 GetHomePoint()
    {
        return m_homePoint;
    }
}
