/*
 * Draws a draggable, semi-transparent immediate-mode GUI panel that reads ship telemetry on each
 * GUI pass and shows vessel identity, waterline, hull HP with a bar, steering, speed and wind
 * values. Initialize must run first to place the panel at the saved config position, and CreateHud
 * then enables drawing. OnGUI draws nothing until both have run and the control tracker allows the
 * HUD. Styles are built lazily on the first drawn frame, since GUI.skin is only usable inside
 * OnGUI. Dragging moves the shared rect and writes its final position back to the config on mouse
 * release.
 */
using Njord.Core;
using UnityEngine;

namespace Njord.HUD;

public static class NjordHudManager
{
    /// <summary>
    /// Guards that make Initialize and CreateHud take effect only once; OnGUI needs both set before
    /// it draws.
    /// </summary>
    private static bool _initialized = false;
    private static bool _hudCreated = false;
    /// <summary>
    /// Set on the first drawn frame so the styles and their textures are built a single time.
    /// </summary>
    private static bool _stylesCreated = false;

    /// <summary>
    /// Screen-space panel rect shared by drawing, hit-testing and dragging; its width is fixed and
    /// its height comes from PanelHeight.
    /// </summary>
    private static Rect _hudRect;
    private static bool _dragging = false;
    /// <summary>
    /// Drag anchors captured at mouse-down; each drag event offsets from these rather than adding
    /// up per-event deltas.
    /// </summary>
    private static Vector2 _dragStartMouse;
    private static Vector2 _dragStartHud;

    private static readonly Color _bgColor = new Color(0f, 0f, 0f, 0.7f);

    // GUI Styles
    private static GUIStyle _headerStyle;
    private static GUIStyle _headerNameStyle;
    private static GUIStyle _sectionStyle;
    private static GUIStyle _labelStyle;
    private static GUIStyle _smallLabelStyle;
    private static GUIStyle _hpBgStyle;
    private static GUIStyle _hpFillStyle;

    private const float WIDTH = 360f;
    private const float BASE_HEIGHT = 570f;
    private const float EXTRA_HEIGHT_CM = 1f;
    private const float ASSUMED_DPI = 96f;

    /// <summary>
    /// Example: at 96 dpi, 1 cm is 96 / 2.54 ≈ 37.8 px, so the height is about 570 + 37.8 = 607.8.
    /// </summary>
    static float PanelHeight => BASE_HEIGHT + CmToPixels(EXTRA_HEIGHT_CM);

    static float CmToPixels(float cm)
    {
        float dpi = Screen.dpi;
        // Screen.dpi reports 0 when the platform cannot determine it, so any implausible value
        // falls back to 96.
        if (dpi <= 1f || float.IsNaN(dpi) || float.IsInfinity(dpi))
        {
            dpi = ASSUMED_DPI;
        }
        // 2.54 cm per inch converts dots per inch into pixels per centimetre.
        return cm * dpi / 2.54f;
    }

    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;

        // Restore position from config
        _hudRect = new Rect(Plugin.HudPositionX.Value, Plugin.HudPositionY.Value, WIDTH, PanelHeight);
    }

    public static void CreateHud()
    {
        if (_hudCreated) return;
        _hudCreated = true;

        // Recomputes the height here because Screen.dpi is read again and may differ from the
        // value seen in Initialize.
        _hudRect.height = PanelHeight;
        NjordDebug.Info("[HUD] Njord HUD initialized.");
    }

    public static void OnGUI()
    {
        if (!_initialized || !_hudCreated) return;

        // Display only when the control tracker says so; this is a read-only display.
        bool shouldShow = Njord_ShipControlTracker.ShouldShowHud;

        if (!shouldShow) return;

        CreateStylesIfNeeded();

        // Draw background panel (black with 70% opacity)
        GUI.color = _bgColor;
        // GUI.color tints the box with the translucent black; it is reset to white right after so
        // the text drawn next is not tinted.
        GUI.Box(_hudRect, GUIContent.none);
        GUI.color = Color.white;

        // Inside this area, layout and manual rects are relative to the panel's top-left corner,
        // not to the screen.
        GUILayout.BeginArea(_hudRect);
        GUILayout.BeginVertical();

        // ------------------------------------------------------------------
        // HEADER  (Given name + Tier, hull name below)
        // ------------------------------------------------------------------
        GUILayout.Label("⚓ NJORD READOUT ⚓", _headerStyle);
        GUILayout.Space(4);

        string vesselName  = Njord_Telemetry.VesselGivenName;
        string vesselTier  = Njord_Telemetry.VesselTier;
        // The tier is appended with a two-space gap only when present, so an empty tier leaves no
        // trailing spaces.
        string tierBadge   = string.IsNullOrEmpty(vesselTier) ? "" : "  " + vesselTier;

        // With a given name, that name is the headline and the hull name goes below; otherwise the
        // hull name takes the headline and a naming hint is shown.
        if (!string.IsNullOrEmpty(vesselName))
        {
            GUILayout.Label($"Vessel: {vesselName}{tierBadge}", _headerNameStyle);
            GUILayout.Label($"Hull:   {Njord_Telemetry.VesselName}", _smallLabelStyle);
        }
        else
        {
            GUILayout.Label($"Vessel: {Njord_Telemetry.VesselName}{tierBadge}", _labelStyle);
            GUILayout.Label("Hull:   unnamed  (Alt + Use at the helm to christen)", _smallLabelStyle);
        }

        string floatStr = Njord_Telemetry.IsFloating ? "Floating ✓" : "Not Floating ✗";
        string gateStr = Njord_Telemetry.GateReady ? "Open ✓" : "Closed ✗";
        string statusLine = $"Status: {floatStr}   Steering Gate: {gateStr}";
        GUILayout.Label(statusLine, _smallLabelStyle);
        GUILayout.Space(4);

        // ------------------------------------------------------------------
        // WATERLINE
        // ------------------------------------------------------------------
        GUILayout.Label("── Waterline ─────────────────────────────", _sectionStyle);
        // When an error flag is set, the value is replaced by a dash instead of showing a stale or
        // invalid number.
        string vWaterLevelStr = Njord_Telemetry.WaterError ? "—" : Njord_Telemetry.WaterLevel.ToString("F2");
        string vBoatYStr      = Njord_Telemetry.WaterError ? "—" : Njord_Telemetry.BoatY.ToString("F2");
        string vDepthStr      = Njord_Telemetry.DepthError ? "—" : Njord_Telemetry.Depth.ToString("F3");
        GUILayout.Label($"Water Level:   {vWaterLevelStr}", _labelStyle);
        GUILayout.Label($"Boat Y:        {vBoatYStr}", _labelStyle);
        // Disable threshold sits on the same line as Depth so the depth value
        // and the cutoff stay visually paired for easy comparison.
        GUILayout.Label($"Depth:         {vDepthStr}   (Disable: {Njord_Telemetry.DisableLevel:F3})", _labelStyle);
        GUILayout.Label($"Readiness:     {Njord_Telemetry.ReadinessTimer:F2} / {Njord_Telemetry.ReadinessMax:F2}", _labelStyle);
        GUILayout.Space(4);

        // ------------------------------------------------------------------
        // HULL INTEGRITY
        // ------------------------------------------------------------------
        GUILayout.Label("── Hull Integrity ───────────────────────", _sectionStyle);
        float vHpCurrent     = Njord_Telemetry.HPCurrent;
        // The max is floored at 1 to avoid dividing by zero. The ratio is clamped so the bar never
        // overflows: 150 HP of 100 reads "(100.0%)" with a full bar, and a max of 0 shows "/ 1".
        float vHpMax         = Mathf.Max(Njord_Telemetry.HPMax, 1f);
        float hpPercent      = Mathf.Clamp01(vHpCurrent / vHpMax);
        GUILayout.Label($"HP: {vHpCurrent:F0} / {vHpMax:F0}  ({hpPercent * 100f:F1}%)", _labelStyle);

        // Draw horizontal HP bar below text
        Rect textRect = GUILayoutUtility.GetLastRect();
        float bWidth = 340f;
        float bHeight = 10f;
        Rect barBgRect = new Rect(10f, textRect.yMax + 2f, bWidth, bHeight);
        GUI.Box(barBgRect, GUIContent.none, _hpBgStyle);

        // The fill shares the background's origin and scales only its width, e.g. 40% HP gives 136
        // px.
        Rect barFillRect = new Rect(barBgRect.x, barBgRect.y, barBgRect.width * hpPercent, barBgRect.height);
        GUI.Box(barFillRect, GUIContent.none, _hpFillStyle);

        // Manually drawn boxes do not advance the layout cursor, so this space keeps the next
        // section from overlapping the bar.
        GUILayout.Space(22); // make room for the bar rendering
        GUILayout.Label("── Steering ─────────────────────────────", _sectionStyle);

        string vRudderVanillaStr = Njord_Telemetry.RudderError ? "—" : Njord_Telemetry.RudderVanilla.ToString("F2");
        string vRudderNjordStr   = Njord_Telemetry.RudderError ? "—" : Njord_Telemetry.RudderNjord.ToString("F2");

        GUILayout.BeginHorizontal();
        GUILayout.Label($"Vanilla: {vRudderVanillaStr}", _labelStyle, GUILayout.Width(150f));
        GUILayout.Label($"Njord: {vRudderNjordStr}", _labelStyle);
        GUILayout.EndHorizontal();

        // Multiplier and gain on their own line, mirroring the Vanilla/Njord pair above so
        // the two halves of the Steering section line up vertically.
        GUILayout.BeginHorizontal();
        GUILayout.Label($"Mult: {Njord_Telemetry.SteeringMultiplier:F2}x", _labelStyle, GUILayout.Width(150f));
        // The format gives positive values an explicit plus sign and leaves zero unsigned: 0.5
        // shows "+0.50" and -0.25 shows "-0.25".
        GUILayout.Label($"Gain: {Njord_Telemetry.SteeringGainPerSecond:+0.00;-0.00;0.00}", _labelStyle);
        GUILayout.EndHorizontal();
        GUILayout.Space(4);

        GUILayout.Label("── Speed ────────────────────────────────", _sectionStyle);
        string sNjordStr  = Njord_Telemetry.SpeedError ? "—" : Njord_Telemetry.NjordSpeedCurr.ToString("F1");
        string sMortalStr = Njord_Telemetry.SpeedError ? "—" : Njord_Telemetry.MortalSpeedCurr.ToString("F1");
        // Shows the Njord minus Mortal speed difference, e.g. 8.3 - 6.1 reads "2.2"; a negative
        // difference shows with a minus sign.
        string sGiftStr   = Njord_Telemetry.SpeedError ? "—" : (Njord_Telemetry.NjordSpeedCurr - Njord_Telemetry.MortalSpeedCurr).ToString("0.0");

        GUILayout.BeginHorizontal();
        GUILayout.Label($"Njord: {sNjordStr} m/s", _labelStyle, GUILayout.Width(150f));
        GUILayout.Label($"Mortal: {sMortalStr} m/s", _labelStyle);
        GUILayout.EndHorizontal();
        GUILayout.Label($"Gift of the Deep: {sGiftStr} m/s", _labelStyle);
        GUILayout.Space(4);

        GUILayout.Label("── Wind ─────────────────────────────────", _sectionStyle);

        GUILayout.Label($"UI Blend:        {Njord_Telemetry.WindUIBlend:F2}", _labelStyle);
        GUILayout.Label($"UI Color:        ({Njord_Telemetry.WindUIColor.r:F2}, {Njord_Telemetry.WindUIColor.g:F2}, {Njord_Telemetry.WindUIColor.b:F2})", _labelStyle);

        GUILayout.Space(6);
        GUILayout.Label("Press F7 to toggle HUD (drag anywhere to move)", _smallLabelStyle);

        GUILayout.EndVertical();
        // Drag handling runs after EndArea, so mouse positions and the rect are compared in the
        // same screen coordinates.
        GUILayout.EndArea();

        // Drag handling
        HandleDragging();
    }

    private static void HandleDragging()
    {
        Event e = Event.current;
        // Event.current is null outside a GUI event pass, and there is nothing to handle then.
        if (e == null) return;

        // Only a left-button press inside the panel starts a drag; consuming it stops other GUI
        // controls from also reacting to the click.
        if (e.type == EventType.MouseDown && e.button == 0 && _hudRect.Contains(e.mousePosition))
        {
            _dragging = true;
            _dragStartMouse = e.mousePosition;
            _dragStartHud = new Vector2(_hudRect.x, _hudRect.y);
            e.Use();
        }

        if (_dragging && e.type == EventType.MouseDrag && e.button == 0)
        {
            // Example: a press at (100, 100) and a drag to (130, 90) move the panel by (+30, -10)
            // from its anchored origin.
            Vector2 delta = e.mousePosition - _dragStartMouse;
            _hudRect.x = _dragStartHud.x + delta.x;
            _hudRect.y = _dragStartHud.y + delta.y;
            e.Use();
        }

        // rawType keeps the original event type even after the event is marked used or ignored, so
        // a release is still caught and the drag ends.
        if (_dragging &&
            (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp))
        {
            _dragging = false;
            // The position is persisted only on release, not on every drag event.
            Plugin.HudPositionX.Value = _hudRect.x;
            Plugin.HudPositionY.Value = _hudRect.y;
            e.Use();
        }
    }

    private static void CreateStylesIfNeeded()
    {
        if (_stylesCreated) return;
        _stylesCreated = true;

        _headerStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.9f, 0.8f, 0.5f) }
        };

        _headerNameStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.9f, 0.8f, 0.5f) }
        };

        _sectionStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.85f, 0.75f, 0.55f) }
        };

        _labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            normal = { textColor = new Color(0.95f, 0.9f, 0.8f) }
        };

        _smallLabelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            normal = { textColor = new Color(0.95f, 0.9f, 0.8f) }
        };

        // Create HP bar progress texture styles
        Texture2D hpBgTex = new Texture2D(1, 1);
        // A 1x1 texture is stretched as the box background; Apply uploads the pixel so the colour
        // is actually drawn.
        hpBgTex.SetPixel(0, 0, new Color(0.2f, 0.05f, 0.05f, 0.8f)); // dark red bgs
        hpBgTex.Apply();

        // Both bar styles copy the skin's box style and replace only its normal background with
        // the solid texture.
        _hpBgStyle = new GUIStyle(GUI.skin.box);
        _hpBgStyle.normal.background = hpBgTex;

        Texture2D hpFillTex = new Texture2D(1, 1);
        hpFillTex.SetPixel(0, 0, new Color(0.1f, 0.7f, 0.1f, 0.9f)); // bright green bar
        hpFillTex.Apply();

        _hpFillStyle = new GUIStyle(GUI.skin.box);
        _hpFillStyle.normal.background = hpFillTex;
    }
}
