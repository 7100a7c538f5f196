using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.Prefab
{
    /// <summary>
    /// Registers the plug-in's prefabs into ZNetScene's named table, without spawning them. The
    /// return portal registers itself through Jotunn's PrefabManager; what is left here are the
    /// game effects kept by SimpleVFX.RegisterValheimVFXAsCustom, each added only if absent.
    /// </summary>
    public static class PrefabRegistry
    {
        private static readonly FieldInfo NamedPrefabsField =
            typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>Runs on every ZNetScene.Awake. Idempotent; never throws.</summary>
        public static void RegisterToZNetScene()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                {
                    return;
                }
                if (!(NamedPrefabsField?.GetValue(scene) is Dictionary<int, GameObject> named))
                {
                    Plugin.Log.LogWarning("[PrefabRegistry] ZNetScene.m_namedPrefabs를 찾지 못함 - 등록하지 않음");
                    return;
                }
                foreach (string name in SimpleVFX.CustomPrefabNames)
                {
                    int hash = name.GetStableHashCode();
                    if (named.TryGetValue(hash, out GameObject existing) && existing != null)
                    {
                        continue;
                    }
                    GameObject prefab = FindInPrefabList(scene, name) ?? SimpleVFX.GetPrefab(name);
                    if (prefab != null)
                    {
                        named[hash] = prefab;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PrefabRegistry] RegisterToZNetScene 실패: {ex.Message}");
            }
        }

        private static GameObject FindInPrefabList(ZNetScene scene, string name)
        {
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab != null && prefab.name == name)
                {
                    return prefab;
                }
            }
            return null;
        }
    }
}
