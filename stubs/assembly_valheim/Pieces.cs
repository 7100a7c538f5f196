// Stand-in for the game's small world-object behaviours: portals, containers, drops, wear, effects and animation sync.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public Renderer m_model;
}

public class TeleportWorldTrigger : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
}

public class DropOnDestroyed : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
}

public class EffectFade : MonoBehaviour
{
}

public class CamShaker : MonoBehaviour
{
}

public class ShieldDomeParticleColor : MonoBehaviour
{
    private ParticleSystem[] m_particles;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_particles = GetComponentsInChildren<ParticleSystem>(true);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private readonly List<string> m_triggers = new List<string>();

    public void SetBool(string name, bool value)
    {
        // Values are only stored for reading back; the game's ZSyncAnimation sets Animator
        // parameters and syncs them to other clients.
        m_bools[name] = value;
    }

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
    }

    internal bool GetBool(string name)
    {
        return m_bools.TryGetValue(name, out bool value) && value;
    }

    internal List<string> GetTriggers()
    {
        return m_triggers;
    }
}
