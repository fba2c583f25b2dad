// Stand-in for the game's Tameable (not the real game code): a creature's tamed state (kept in its ZDO through
// Character), its hover text, and use on a tame: it follows the user, or stays when it already follows.
// It has no saddle, so it never has a rider.
using UnityEngine;

public partial class Tameable : MonoBehaviour, Hoverable, Interactable
{
    public bool m_startsTamed;
    public Character m_character;
    public ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_startsTamed && m_character != null && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_character.SetTamed(true);
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();
    public bool HaveRider() => false;

    public string GetHoverText()
    {
        if (m_character == null) return "";
        if (!IsTamed()) return Localization.instance.Localize(m_character.GetHoverName());
        var ai = GetComponent<MonsterAI>();
        string command = ai != null && ai.GetFollowTarget() != null ? "Stay" : "Follow";
        return Localization.instance.Localize(m_character.GetHoverName() + " ( Tame )\n[<color=yellow><b>$KEY_Use</b></color>] " + command);
    }

    public string GetHoverName() => m_character != null ? Localization.instance.Localize(m_character.GetHoverName()) : "";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt || !IsTamed() || user == null) return false;
        var ai = GetComponent<MonsterAI>();
        if (ai == null) return false;
        bool follow = ai.GetFollowTarget() == null;
        ai.SetFollowTarget(follow ? user.gameObject : null);
        user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " " + (follow ? "follows" : "stays"));
        return true;
    }
}
