// Stand-in for Valheim's ItemDrop (with ItemData and SharedData), ObjectDB and Vector2i (game not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    // Every item prefab knows it is its items' drop prefab.
    public void UpdateRegisters()
    {
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null) drop.m_itemData.m_dropPrefab = item;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        int layer = LayerMask.NameToLayer("item");
        foreach (Transform t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        if (GetComponentInChildren<Collider>() == null) gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null && m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = prefab;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // Valheim instantiates item.m_dropPrefab directly. This stub falls back to a lookup by
        // shared name and returns null when neither gives a prefab.
        GameObject prefab = PrefabOf(item);
        if (prefab == null) return null;
        ItemDrop drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    // The item's drop prefab, else the ObjectDB item with the same shared name.
    internal static GameObject PrefabOf(ItemData item)
    {
        if (item.m_dropPrefab != null) return item.m_dropPrefab;
        if (ObjectDB.instance == null) return null;
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name) return prefab;
        }
        return null;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new();
        [NonSerialized] public GameObject m_dropPrefab;

        // A copy that shares the item kind (m_shared) but owns its custom data.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons != null && m_variant >= 0 && m_variant < m_shared.m_icons.Length ? m_shared.m_icons[m_variant] : null;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Tool or ItemType.Bow or ItemType.Shield
                or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Torch;
        }

        /// <summary>
        /// This stub's enum leaves out several of Valheim's item types, Ammo among them.
        /// IsEquipable does not cover them either.
        /// </summary>
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_maxDurability = 100f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
        }
    }
}
