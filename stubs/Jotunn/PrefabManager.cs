// Stand-in for Jotunn's PrefabManager (Jotunn not available here): custom prefabs by name,
// clones kept under an inactive holder so they never run, lookups over ZNetScene and ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new();
        private GameObject m_holder;

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null || (m_prefabs.TryGetValue(prefab.name, out GameObject known) && known != null)) return;
            m_prefabs[prefab.name] = prefab;
            if (Main.GameUp && ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (string.IsNullOrEmpty(name) || source == null) return null;
            if (m_holder == null)
            {
                m_holder = new GameObject("JotunnPrefabs");
                m_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_holder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, m_holder.transform);
            clone.name = name;
            AddPrefab(clone);
            return clone;
        }

        internal static void VanillaPrefabsAvailable() => Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        internal int AddAllToScene()
        {
            int count = 0;
            foreach (GameObject prefab in m_prefabs.Values)
            {
                if (prefab == null || ZNetScene.instance == null) continue;
                ZNetScene.instance.AddPrefab(prefab);
                count++;
            }
            return count;
        }
    }
}
