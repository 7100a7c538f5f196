// Replacement for Jotunn's PrefabManager: clones the game's prefabs, keeps the added ones and registers them in every ZNetScene.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly List<GameObject> _prefabs = new List<GameObject>();
        private GameObject _container;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised when ZNetScene has its vanilla prefabs, after the kept prefabs are registered in it.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        static PrefabManager()
        {
            GameHost.ZNetSceneAwake += scene =>
            {
                foreach (GameObject prefab in Instance._prefabs)
                {
                    Register(scene, prefab);
                }
                OnVanillaPrefabsAvailable?.Invoke();
            };
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(baseName) : null;
            if (basePrefab == null)
            {
                return null;
            }
            // Kept under an inactive container, so the clone wakes only when it is instantiated.
            if (_container == null)
            {
                _container = new GameObject("PrefabContainer");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
            }
            GameObject clone = Object.Instantiate(basePrefab, _container.transform);
            clone.name = name;
            clone.SetActive(true);
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null || _prefabs.Contains(prefab))
            {
                return;
            }
            _prefabs.Add(prefab);
            if (ZNetScene.instance != null)
            {
                Register(ZNetScene.instance, prefab);
            }
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
        }
    }
}
