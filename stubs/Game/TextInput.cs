// Stand-in for the game's TextInput and TextReceiver (not the real game code): the dialog that asks the player for
// a line of text for a receiver (a sign, a ship's name). RequestText opens it with the receiver's current text and
// a character limit; what the player types (stand-in: Submit, the host's /type) goes to the receiver, cut to the
// limit, and the dialog closes.
using UnityEngine;

public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public partial class TextInput : MonoBehaviour
{
    static TextInput m_instance;
    public static TextInput instance => m_instance;

    [System.NonSerialized] TextReceiver m_queuedSign;
    [System.NonSerialized] bool m_visible;
    [System.NonSerialized] public string m_topic = "";
    [System.NonSerialized] public string m_text = "";
    [System.NonSerialized] public int m_charLimit;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = Localization.instance.Localize(topic);
        m_charLimit = charLimit;
        m_text = sign.GetText() ?? "";
        m_visible = true;
        StubEngine.Log?.Invoke("[TextInput] " + m_topic + " (up to " + charLimit + " characters): " + m_text);
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }

    // ---- stand-in only: the player types a line and presses Enter; false when the dialog is not open ----
    public bool Submit(string text)
    {
        if (!m_visible || m_queuedSign == null) return false;
        text = text ?? "";
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        TextReceiver sign = m_queuedSign;
        sign.SetText(text);
        Hide();
        return true;
    }
}
