// Stand-in for the game's MessageHud (not the real game code): messages on screen, top left or centre. Each shown
// message is localized, kept in m_shown ("Center: text") and passed to the stand-in event Shown, or to
// StubEngine.Log when nothing listens.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    [NonSerialized] public readonly List<string> m_shown = new List<string>();

    // ---- stand-in only: where shown messages go (the host listens) ----
    public static event Action<MessageType, string> Shown;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 0) text += " x" + amount;
        m_shown.Add(type + ": " + text);
        if (m_shown.Count > 200) m_shown.RemoveAt(0);
        if (Shown != null) Shown(type, text);
        else StubEngine.Log?.Invoke("[" + type + "] " + text);
    }
}
