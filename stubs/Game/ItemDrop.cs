// Stand-in for the game's ItemDrop (not the real game code): an item lying in the world, and the item data it
// carries: ItemData (one stack: its count, quality, custom data, slot) over SharedData (what all items of that
// kind share: name token, stack size, weight, value, type, icons, build pieces).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(GetComponent<ZNetView>()?.GetPrefabName() ?? PrefabName(name));
    }

    static string PrefabName(string n)
    {
        int cut = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? n.Substring(0, cut) : n).Trim();
    }

    // Drops amount of an item at a point, as a new object of the item's prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None = 0, Material = 1 }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}
