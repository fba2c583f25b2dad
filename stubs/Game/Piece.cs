// Stand-in for the game's Piece and PieceTable (not the real game code): a buildable piece's name, description,
// icon, build cost (requirements) and creator (kept in its ZDO), and a build tool's list of pieces.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public long GetCreator() => m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

public partial class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
