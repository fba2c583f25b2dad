// Stand-in for Unity's UnityEngine player loop (not Unity's code): StubEngine (a stand-in-only driver the host and
// tests call: Frame, keys, GUI recording and clicks, terrain, log), plus Time, Input, KeyCode, Debug, Screen
// and SystemInfo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StubEngine
    {
        public class GuiItem
        {
            public string Kind;
            public string Text;
            public string Value;        // a toggle's state ("on"/"off")
            public bool Enabled = true; // false when drawn with GUI.enabled off
            public int Depth;           // nesting inside windows
            public override string ToString() => $"{new string(' ', Depth * 2)}[{Kind}{(Enabled ? "" : ", disabled")}] {Text}{(Value != null ? " = " + Value : "")}";
        }

        // Where Debug.Log and friends go.
        public static Action<string> Log = System.Console.WriteLine;
        // Raised after every fixed physics step (after FixedUpdate and rigidbody integration).
        public static event Action PhysicsStepped;
        // Terrain height at (x, z); null means no terrain.
        public static Func<float, float, float> TerrainHeight;
        // True makes SystemInfo report no graphics device (a dedicated server).
        public static bool Headless;
        // What OnGUI drew during the last frame.
        public static List<GuiItem> Screen = new List<GuiItem>();

        static TerrainCollider s_Terrain;
        public static Collider TerrainCollider
        {
            get
            {
                if (s_Terrain == null)
                {
                    var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
                    s_Terrain = go.AddComponent<TerrainCollider>();
                }
                return s_Terrain;
            }
        }

        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> s_Destroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        // ---- the frame ----
        public static void Frame(float dt = 1f / 60f)
        {
            Time.s_FrameCount++;
            Time.s_DeltaTime = dt;
            Time.s_Time += dt;
            Time.s_UnscaledTime += dt;
            Input.BeginFrame();
            s_ActiveClick = s_PendingClick; s_PendingClick = null; s_ActiveSkip = s_PendingSkip; s_PendingSkip = 0;
            s_ActiveTypes = s_PendingTypes; s_PendingTypes = new Dictionary<int, string>();

            RunStarts();
            // Every due fixed step runs here, with no cap. Unity limits how much fixed time one
            // frame may catch up (Time.maximumDeltaTime), so a long Frame(dt) runs more
            // FixedUpdate calls here than Unity would.
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-5f)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixedStep = true;
                try
                {
                    Broadcast("FixedUpdate");
                    Physics.Step(Time.fixedDeltaTime);
                    try { PhysicsStepped?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                }
                finally { Time.s_InFixedStep = false; }
            }
            RunStarts();
            Broadcast("Update");
            Broadcast("LateUpdate");
            // Coroutines step after LateUpdate here. Unity resumes coroutines that yield null or
            // wait for time after Update and before LateUpdate.
            StepCoroutines();
            foreach (var ps in ParticleSystem.s_Systems.ToArray()) ps.Simulate(Time.deltaTime);

            Screen = new List<GuiItem>();
            GUI.BeginFrame();
            Broadcast("OnGUI");
            GUI.EndFrame();
            if (s_ActiveClick != null) Debug.LogWarning($"[StubEngine] No enabled button matching \"{s_ActiveClick}\" was drawn.");
            s_ActiveClick = null; s_ActiveTypes.Clear();

            var due = s_Destroy.Where(d => d.at <= Time.s_Time + 1e-5f).ToList();
            foreach (var d in due) { s_Destroy.Remove(d); DestroyNow(d.obj); }
        }

        // ---- input and GUI driving ----
        public static void PressKey(KeyCode key) => Input.Press(key);
        public static void HoldKey(KeyCode key, bool down) => Input.Hold(key, down);
        /// <summary>The nth (from 1) enabled button drawn next frame whose text contains <paramref name="text"/> returns true once.</summary>
        public static void Click(string text, int nth = 1) { s_PendingClick = text; s_PendingSkip = Math.Max(0, nth - 1); }
        public static void TypeField(int index, string text) { s_PendingTypes[index] = text; }
        public static string DescribeScreen() => string.Join("\n", Screen.Select(i => i.ToString()));

        static string s_PendingClick, s_ActiveClick;
        static int s_PendingSkip, s_ActiveSkip;
        static Dictionary<int, string> s_PendingTypes = new Dictionary<int, string>(), s_ActiveTypes = new Dictionary<int, string>();
        static int s_FieldIndex;
        internal static int s_GuiDepth;

        internal static void ResetGuiCounters() { s_FieldIndex = 0; s_GuiDepth = 0; }
        internal static void Record(string kind, string text, string value, bool enabled)
            => Screen.Add(new GuiItem { Kind = kind, Text = text ?? "", Value = value, Enabled = enabled, Depth = s_GuiDepth });
        internal static bool TakeClick(string text)
        {
            if (s_ActiveClick == null || text == null || !text.Contains(s_ActiveClick)) return false;
            if (s_ActiveSkip-- > 0) return false;
            s_ActiveClick = null;
            return true;
        }
        internal static string TakeField(string current)
        {
            int i = s_FieldIndex++;
            if (s_ActiveTypes.TryGetValue(i, out var t)) { s_ActiveTypes.Remove(i); return t; }
            return current;
        }

        // ---- lifecycle ----
        internal static void Attached(Component c)
        {
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            c.OnAttached();
        }

        internal static void Activate(GameObject go)
        {
            if (go.m_Destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.m_Components.ToArray())
                if (!c.m_Destroyed && go.activeInHierarchy) ActivateComponent(c);
            foreach (var ch in go.m_Transform.m_Children.ToArray())
                if (ch.gameObject.m_ActiveSelf) Activate(ch.gameObject);
        }

        internal static void ActivateComponent(Component c)
        {
            if (!(c is MonoBehaviour mb)) { c.OnActivated(); return; }
            if (!mb.m_Awoken) { mb.m_Awoken = true; Call(mb, "Awake"); }
            if (!mb.m_Destroyed && mb.isActiveAndEnabled) EnableBehaviour(mb);
        }

        internal static void EnableBehaviour(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = true;
            Call(mb, "OnEnable");
            if (!mb.m_Started && !s_PendingStart.Contains(mb)) s_PendingStart.Add(mb);
        }

        internal static void DisableBehaviour(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Call(mb, "OnDisable");
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    DisableBehaviour(mb);
                    mb.StopAllCoroutines();
                }
            foreach (var ch in go.m_Transform.m_Children.ToArray())
                if (ch.gameObject.m_ActiveSelf) Deactivate(ch.gameObject);
        }

        static void RunStarts()
        {
            while (true)
            {
                var ready = s_PendingStart.Where(mb => mb.m_Destroyed || mb.m_Started || mb.isActiveAndEnabled).ToList();
                if (ready.Count == 0) return;
                foreach (var mb in ready)
                {
                    s_PendingStart.Remove(mb);
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    mb.m_Started = true;
                    if (Call(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
                }
            }
        }

        static void Broadcast(string message)
        {
            foreach (var mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_Started && mb.isActiveAndEnabled) Call(mb, message);
        }

        // Each running coroutine steps once; one waiting on a coroutine that finished this frame resumes at once.
        static void StepCoroutines()
        {
            for (bool first = true, again = true; again; first = false)
            {
                again = false;
                foreach (var mb in s_Behaviours.ToArray())
                {
                    if (mb.m_Destroyed || mb.m_Coroutines.Count == 0 || !mb.gameObject.activeInHierarchy) continue;
                    foreach (var co in mb.m_Coroutines.ToArray())
                    {
                        bool resumed = co.m_WaitFor != null && co.m_WaitFor.m_Done;
                        if (co.m_Done || !(resumed || first && co.m_LastStepFrame != Time.frameCount)) continue;
                        co.Step();
                        if (co.m_Done) { mb.m_Coroutines.Remove(co); again = true; }
                    }
                }
            }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue((type, name), out var mi)) return mi;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null) break;
                }
                return s_Methods[(type, name)] = mi;
            }
        }

        static object Call(MonoBehaviour mb, string message) => CallMessage(mb, message);
        internal static object CallMessage(Object mb, string message)
        {
            var mi = FindMethod(mb.GetType(), message);
            if (mi == null) return null;
            try
            {
                // OnGUI runs once per frame with a Repaint event only. Unity calls it once for
                // each event: Layout, Repaint and every input event. Here, clicks and typed text
                // reach the GUI through TakeClick and TakeField instead of mouse and key events.
                if (message == "OnGUI") { Event.s_Current = new Event { type = EventType.Repaint, rawType = EventType.Repaint, mousePosition = Input.s_GuiMouse }; GUI.BeginCall(); }
                return mi.Invoke(mb, null);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object obj, float at)
        {
            if (!s_Destroy.Any(d => ReferenceEquals(d.obj, obj))) s_Destroy.Add((obj, at));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    DestroyTree(go);
                    var t = go.m_Transform;
                    t.m_Parent?.m_Children.Remove(t);
                    t.m_Parent = null;
                    break;
                case Transform tr:
                    Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                    return;
                case Component c:
                    if (c is MonoBehaviour mb) { DisableBehaviour(mb); mb.StopAllCoroutines(); }
                    KillComponent(c);
                    c.m_GameObject?.m_Components.Remove(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray()) if (!(c is Transform)) KillComponent(c);
            foreach (var ch in go.m_Transform.m_Children.ToArray()) DestroyTree(ch.gameObject);
            go.m_Transform.m_Destroyed = true;
            go.m_Destroyed = true;
            s_GameObjects.Remove(go);
        }

        static void KillComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.m_Awoken) Call(mb, "OnDestroy");
                s_Behaviours.Remove(mb);
                s_PendingStart.Remove(mb);
            }
            c.OnRemoved();
            c.m_Destroyed = true;
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject) || type == typeof(Object))
                return s_GameObjects.Where(g => !g.m_Destroyed && (includeInactive || g.activeInHierarchy)).ToArray();
            return s_GameObjects.Where(g => !g.m_Destroyed && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)
                    && (includeInactive || !(c is Behaviour b) || b.enabled)))
                .ToArray();
        }
    }

    public static class Time
    {
        internal static float s_Time, s_DeltaTime, s_UnscaledTime, s_FixedTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        public static float time => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        /// <summary>
        /// This advances with the stepped frames, not with wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => s_UnscaledTime;
        public static float fixedTime => s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => s_FrameCount;
    }

    /// <summary>
    /// This class reads no devices. A key is down only as PressKey and HoldKey set it, unlike
    /// Unity's Input, which reads the keyboard and mouse.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Pressed = new HashSet<KeyCode>(), s_PendingDown = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_Down = new HashSet<KeyCode>(), s_PressedThisFrame = new HashSet<KeyCode>();
        internal static Vector2 s_GuiMouse;

        internal static void Press(KeyCode k) { s_Pressed.Add(k); s_PendingDown.Add(k); }
        internal static void Hold(KeyCode k, bool down)
        {
            if (!down) s_Held.Remove(k);
            else if (s_Held.Add(k)) s_PendingDown.Add(k);
        }
        // A pressed key is down for the next frame only; a held key stays down until released.
        internal static void BeginFrame()
        {
            s_Down = new HashSet<KeyCode>(s_PendingDown);
            s_PressedThisFrame = new HashSet<KeyCode>(s_Pressed);
            s_Pressed.Clear(); s_PendingDown.Clear();
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key) || s_PressedThisFrame.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    }

    /// <summary>
    /// The enum lists only keyboard and mouse codes. Unity's joystick codes are not here.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Debug
    {
        static void Write(string s) { try { StubEngine.Log?.Invoke(s); } catch { } }
        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>
        /// The context object is ignored here. Unity uses it to point at that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write("[Warning] " + (message?.ToString() ?? "Null"));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write("[Error] " + (message?.ToString() ?? "Null"));
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write("[Exception] " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 at 96 dpi, whatever the display, where Unity reports
        /// the real screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This reports Vulkan whenever Headless is off, where Unity reports the device actually in
        /// use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => StubEngine.Headless ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// The enum holds only some of Unity's device types.
    /// </summary>
    public enum GraphicsDeviceType { OpenGLES2 = 8, OpenGLES3 = 11, Null = 4, Direct3D11 = 2, Direct3D12 = 18, Metal = 16, OpenGLCore = 17, Vulkan = 21 }
}
