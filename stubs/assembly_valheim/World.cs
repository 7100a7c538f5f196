// Stand-in for the game's World and WorldGenerator: the loaded world's name and id, and its terrain height.
public class World
{
    public string m_name;
    public long m_uid;

    internal World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }
}

public class WorldGenerator
{
    private static WorldGenerator s_instance;

    internal WorldGenerator()
    {
        s_instance = this;
    }

    public static WorldGenerator instance => s_instance;

    public float GetHeight(float wx, float wy)
    {
        return ZoneSystem.GroundHeight;
    }
}
