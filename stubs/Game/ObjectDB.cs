// Stand-in for the game's ObjectDB (not the real game code): the item prefabs (m_items) and their lookup by
// name hash, rebuilt by UpdateRegisters when the list changes.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<GameObject> m_items = new List<GameObject>();

    [System.NonSerialized] Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    void OnDestroy() { if (m_instance == this) m_instance = null; }

    // Takes over another database's items.
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    void UpdateRegisters()
    {
        m_itemByHash = new Dictionary<int, GameObject>();
        foreach (GameObject item in m_items)
        {
            if (item == null) continue;
            int hash = item.name.GetStableHashCode();
            if (!m_itemByHash.ContainsKey(hash)) m_itemByHash.Add(hash, item);
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}
