// Stand-in for the game's ZoneSystem, Floating and LiquidType: flat ground at height 0 with the sea 10 m below it, and liquid depth.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    internal const float GroundHeight = 0f;

    public float m_waterLevel = GroundHeight - 10f;

    private BoxCollider m_terrain;

    private void Awake()
    {
        instance = this;
        GameObject terrain = new GameObject("Terrain");
        terrain.layer = LayerMask.NameToLayer("terrain");
        terrain.transform.SetParent(transform, false);
        terrain.transform.position = new Vector3(0f, GroundHeight - 5f, 0f);
        m_terrain = terrain.AddComponent<BoxCollider>();
        m_terrain.size = new Vector3(10000f, 10f, 10000f);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Ignores p and always gives height 0 with true; the game's ZoneSystem reads the terrain
    /// height under p and reports false where it finds none.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GroundHeight;
        return true;
    }

    public float GetGroundHeight(Vector3 p)
    {
        return GroundHeight;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GroundHeight;
        return p.y + heightMargin >= GroundHeight;
    }

    internal Collider GetTerrainCollider()
    {
        return m_terrain;
    }
}

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}

public enum LiquidType
{
    Water,
    Tar,
    All = 10
}
