// Stand-in for the game's Console (not the real game code): the console window, a Terminal: Print adds a line;
// the host types its plain input lines with TryRunCommand. IsVisible is true while its window is open (m_open).
public partial class Console : Terminal
{
    static Console m_instance;
    public static Console instance => m_instance;

    public bool m_open;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_open;

    public void Print(string text) => AddString(text);
}
