// Stand-in for the game's Chat (not the real game code): the chat window, a Terminal; HasFocus is true while its
// input field takes the keyboard (m_inputFocused, set when the player types in chat).
public partial class Chat : Terminal
{
    static Chat m_instance;
    public static Chat instance => m_instance;

    public bool m_inputFocused;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public bool HasFocus() => m_inputFocused;
}
