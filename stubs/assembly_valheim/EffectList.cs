// Stand-in for the game's EffectList: prefabs spawned together at a point when an effect plays.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    internal readonly List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>
    /// The variant argument is ignored here, while the game's EffectList skips each prefab whose
    /// set variant differs from the one asked for.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, bool detached = false)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }
            GameObject go = Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null && !detached)
            {
                go.transform.SetParent(baseParent, true);
            }
            if (scale != 1f)
            {
                go.transform.localScale = go.transform.localScale * scale;
            }
            go.SetActive(true);
            created.Add(go);
        }
        return created.ToArray();
    }
}
