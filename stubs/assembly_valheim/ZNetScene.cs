// Stand-in for the game's ZNetScene: the prefab table by name and the live networked objects by ZDO.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    internal static readonly string[] VanillaPrefabNames =
    {
        "sfx_blobLava_explosion", "sfx_dragon_scream", "sfx_dverger_heal_finish", "sfx_dverger_heal_start",
        "sfx_fader_taunt", "sfx_metal_blocked", "sfx_metal_shield_blocked_overlay", "sfx_oozebomb_explode",
        "sfx_Potion_health_large", "sfx_Potion_health_medium", "sfx_reload_dverger_done", "sfx_reload_start",
        "sfx_sledge_hit", "sfx_sword_swing", "sfx_unstablerock_explosion",
        "vfx_blocked", "vfx_GoblinShield", "vfx_Potion_health_medium", "vfx_sledge_hit", "vfx_spawn_small",
        "fx_batteringram_fire", "fx_chainlightning_hit", "fx_crit", "fx_Fader_Spin", "fx_Lightning",
        "fx_shield_start", "fx_shieldgenerator_domehit", "hit_02",
        "fallenvalkyrie_spit_projectile", "portal_wood"
    };

    private static AudioMixerGroup s_sfxMixer;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (string name in VanillaPrefabNames)
        {
            m_prefabs.Add(CreateBlankPrefab(name));
        }
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        GameHost.RaiseZNetSceneAwake(this);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// When the hash table misses, this stub also scans m_prefabs by name and caches any match, so
    /// a prefab added to m_prefabs after Awake is still found; the game looks only in its hash
    /// table and gives null then.
    /// </summary>
    public GameObject GetPrefab(string name)
    {
        if (m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) && prefab != null && prefab.name == name)
        {
            return prefab;
        }
        foreach (GameObject candidate in m_prefabs)
        {
            if (candidate != null && candidate.name == name)
            {
                m_namedPrefabs[name.GetStableHashCode()] = candidate;
                return candidate;
            }
        }
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        if (m_instances.TryGetValue(id, out ZNetView view) && view != null)
        {
            return view.gameObject;
        }
        return null;
    }

    /// <summary>
    /// This stub removes the ZDO through ZDOMan whoever owns it, while the game destroys the ZDO
    /// only when the local peer owns it and otherwise just removes the instance and the GameObject.
    /// </summary>
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo.m_uid);
            if (ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo.m_uid] = view;
    }

    internal void RemoveInstance(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo.m_uid, out ZNetView view) && (view == null || view.GetZDO() == zdo))
        {
            m_instances.Remove(zdo.m_uid);
        }
    }

    private static GameObject CreateBlankPrefab(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        if (name.StartsWith("sfx_"))
        {
            AudioSource source = go.AddComponent<AudioSource>();
            if (s_sfxMixer == null)
            {
                s_sfxMixer = new AudioMixerGroup();
                s_sfxMixer.name = "SFX";
            }
            source.outputAudioMixerGroup = s_sfxMixer;
            source.clip = AudioClip.Create(name, 44100, 1, 44100, false);
            go.AddComponent<ZSFX>();
        }
        else if (name.StartsWith("vfx_") || name.StartsWith("fx_") || name == "hit_02")
        {
            go.AddComponent<ParticleSystem>();
        }
        else if (name == "fallenvalkyrie_spit_projectile")
        {
            go.AddComponent<ParticleSystem>();
            go.AddComponent<Projectile>();
        }
        else if (name == "portal_wood")
        {
            BuildPortal(go);
        }
        return go;
    }

    private static void BuildPortal(GameObject go)
    {
        GameObject model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        TeleportWorld teleport = go.AddComponent<TeleportWorld>();
        teleport.m_model = model.AddComponent<MeshRenderer>();
        GameObject trigger = new GameObject("TELEPORT");
        trigger.transform.SetParent(go.transform, false);
        trigger.transform.localPosition = new Vector3(0f, 1f, 0f);
        trigger.AddComponent<TeleportWorldTrigger>();
        BoxCollider triggerVolume = trigger.AddComponent<BoxCollider>();
        triggerVolume.isTrigger = true;
        triggerVolume.size = new Vector3(2f, 3f, 0.5f);
        BoxCollider frame = go.AddComponent<BoxCollider>();
        frame.center = new Vector3(0f, 2f, 0f);
        frame.size = new Vector3(3f, 4f, 1f);
        go.AddComponent<DropOnDestroyed>();
        go.AddComponent<WearNTear>();
    }
}

// Stand-in for the game's ZSFX, the player of a sound prefab: it plays the clip as the sound appears and removes the
// sound once the clip has ended.
public class ZSFX : MonoBehaviour
{
    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        m_audioSource.Play();
    }

    private void Update()
    {
        if (!m_audioSource.isPlaying)
        {
            Destroy(gameObject);
        }
    }
}
