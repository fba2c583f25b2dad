// Stand-in for the game's Trader (not the real game code): a vendor with her wares and her lines. Using her
// opens her store (StoreGui) until the player walks off or presses Escape; she greets a player who comes near
// and says goodbye when he leaves.
using System.Collections.Generic;
using UnityEngine;

public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public partial class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
    }

    [System.Serializable]
    public partial class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_dialog = "";
    }

    [System.Serializable]
    public partial class ConditionalDialog
    {
        public List<string> m_dialog = new List<string>();
    }

    public string m_name = "Trader";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public List<string> m_randomGiveItemNo = new List<string>();
    public List<string> m_randomUseItemAlreadyRecieved = new List<string>();
    private bool m_didGreet;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Say(m_randomStartTrade);
        s_storeTrader = this;
        if (StoreGui.instance != null) StoreGui.instance.m_open = true;
        Debug.Log($"[Trader] {Localization.instance.Localize(m_name)} opened her store ({m_items.Count} wares).");
        return false;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Trade");
    public string GetHoverName() => Localization.instance.Localize(m_name);

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float d = Vector3.Distance(player.transform.position, transform.position);
        if (!m_didGreet && d < m_greetRange) { m_didGreet = true; Say(m_randomGreets); }
        else if (m_didGreet && d > m_byeRange + 1f) { m_didGreet = false; Say(m_randomGoodbye); }
        // Her store closes when the player walks off or presses Escape.
        if (s_storeTrader == this && (d > m_standRange || Input.GetKeyDown(KeyCode.Escape)))
        {
            s_storeTrader = null;
            if (StoreGui.instance != null) StoreGui.instance.m_open = false;
        }
    }

    void Say(List<string> lines)
    {
        if (lines == null || lines.Count == 0) return;
        Debug.Log($"[{Localization.instance.Localize(m_name)}] {lines[Random.Range(0, lines.Count)]}");
    }

    // The trader whose store the local player has open.
    private static Trader s_storeTrader;
}
