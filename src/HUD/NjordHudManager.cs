/*
 * Draws a draggable IMGUI panel of live boat telemetry once both Initialize and CreateHud have
 * run. Initialize takes the panel position from the Plugin config entries, and CreateHud sets the
 * final height. OnGUI then runs each GUI event, but only while
 * Njord_ShipControlTracker.ShouldShowHud holds. It reads static Njord_Telemetry values, formats
 * them through NjordText.L keys and lays them out section by section. Last it calls
 * HandleDragging, which moves the shared _hudRect and writes its position back to the config when
 * the drag ends.
 */
using UnityEngine;
using Njord.Core;

namespace Njord.HUD;

public static class NjordHudManager
{
    /// <summary>
    /// Base height plus one centimetre converted to pixels; at 96 dpi that is 570 + 37.8 ≈ 607.8
    /// px.
    /// </summary>
    private static float PanelHeight => BASE_HEIGHT + CmToPixels(EXTRA_HEIGHT_CM);

    private static float CmToPixels(float cm)
    {
        float dpi = Screen.dpi;
        // Screen.dpi reports 0 when the display density is unknown, so any value of 1 or less, or
        // not finite, falls back to ASSUMED_DPI instead of collapsing the extra height to zero.
        if (dpi <= 1f || float.IsNaN(dpi) || float.IsInfinity(dpi))
            dpi = ASSUMED_DPI;

        return cm * dpi / 2.54f;
    }

    public static void Initialize()
    {
        // Runs once; later calls keep the current rect, including any position changed by
        // dragging.
        if (_initialized) return;
        _initialized = true;

        _hudRect = new Rect(
            Plugin.HudPositionX.Value,
            Plugin.HudPositionY.Value,
            WIDTH,
            PanelHeight
        );
    }

    /// <summary>
    /// OnGUI draws nothing until this has set _hudCreated, even if Initialize has already run.
    /// </summary>
    public static void CreateHud()
    {
        if (_hudCreated) return;
        _hudCreated = true;

        _hudRect.height = PanelHeight;

        NjordDebug.Info("[HUD] Njord HUD initialized.");
    }

    public static void OnGUI()
    {
        if (!_initialized || !_hudCreated) return;
        if (!Njord_ShipControlTracker.ShouldShowHud) return;

        const float COL_WIDTH = 150f;

        // Styles copy GUI.skin, which Unity only allows from inside OnGUI, so they are built
        // lazily here rather than in Initialize.
        CreateStylesIfNeeded();

        // Keeps the panel fully on screen; the Mathf.Max(0, …) stops the upper bound going below
        // the lower one when the screen is smaller than the panel. For example, a 1920-wide screen
        // limits x to 0–1560.
        _hudRect.x = Mathf.Clamp(_hudRect.x, 0, Mathf.Max(0, Screen.width - _hudRect.width));
        _hudRect.y = Mathf.Clamp(_hudRect.y, 0, Mathf.Max(0, Screen.height - _hudRect.height));

        // GUI.color tints everything drawn after it, so it is reset to white so the labels are not
        // darkened.
        GUI.color = _bgColor;
        GUI.Box(_hudRect, GUIContent.none);
        GUI.color = Color.white;

        // Inside the area, layout and manual rects are relative to the panel's top-left corner,
        // which is why the HP bar uses x = 10.
        GUILayout.BeginArea(_hudRect);
        GUILayout.BeginVertical();

        GUILayout.Label(NjordText.L("njord_hud_title"), _headerStyle);
        GUILayout.Space(4);

        // ---- Vessel (named vessels get a dedicated two-line treatment) ----
        string vesselGivenName = Njord_Telemetry.VesselGivenName;
        string vesselTier = Njord_Telemetry.VesselTier;
        // Two spaces separate the tier from the name, and only when a tier is present.
        string tierSuffix = string.IsNullOrEmpty(vesselTier) ? "" : "  " + vesselTier;

        if (!string.IsNullOrEmpty(vesselGivenName))
        {
            GUILayout.Label(NjordText.L("njord_hud_vessel", vesselGivenName + tierSuffix), _headerNameStyle);
            GUILayout.Label(NjordText.L("njord_hud_hull", NjordShipyard.DisplayName(Njord_Telemetry.VesselName)), _smallLabelStyle);
        }
        else
        {
            GUILayout.Label(NjordText.L("njord_hud_vessel", NjordShipyard.DisplayName(Njord_Telemetry.VesselName) + tierSuffix), _labelStyle);
            GUILayout.Label(NjordText.L("njord_hud_unnamed"), _smallLabelStyle);
        }

        GUILayout.Label(NjordText.L("njord_hud_status",
            NjordText.L(Njord_Telemetry.IsFloating ? "njord_hud_floating" : "njord_hud_not_floating"),
            NjordText.L(Njord_Telemetry.GateReady ? "njord_hud_gate_open" : "njord_hud_gate_closed")),
            _smallLabelStyle);
        GUILayout.Space(4);

        // ---- Waterline ----
        GUILayout.Label(Section("njord_hud_sec_waterline"), _sectionStyle);

        // Water level and boat Y share WaterError; a dash replaces a number whenever its error
        // flag is set.
        string waterLevel = Njord_Telemetry.WaterError ? "—" : Njord_Telemetry.WaterLevel.ToString("F2");
        string boatY = Njord_Telemetry.WaterError ? "—" : Njord_Telemetry.BoatY.ToString("F2");
        string depth = Njord_Telemetry.DepthError ? "—" : Njord_Telemetry.Depth.ToString("F3");

        GUILayout.Label(NjordText.L("njord_hud_water_level", waterLevel), _labelStyle);
        GUILayout.Label(NjordText.L("njord_hud_boat_y", boatY), _labelStyle);
        // DisableLevel is always printed, even when the depth itself shows a dash.
        GUILayout.Label(NjordText.L("njord_hud_depth", depth, Njord_Telemetry.DisableLevel.ToString("F3")), _labelStyle);
        GUILayout.Label(NjordText.L("njord_hud_readiness", Njord_Telemetry.ReadinessTimer.ToString("F2"), Njord_Telemetry.ReadinessMax.ToString("F2")), _labelStyle);
        GUILayout.Space(4);

        // ---- Hull ----
        GUILayout.Label(Section("njord_hud_sec_hull"), _sectionStyle);

        float hp    = Njord_Telemetry.HPCurrent;
        // Flooring the maximum at 1 avoids dividing by zero, and Clamp01 keeps the fill inside the
        // background. For example, 750 of 1000 gives 0.75, labelled "75.0" and filling 255 of 340
        // px.
        float hpMax = Mathf.Max(Njord_Telemetry.HPMax, 1f);
        float hpPct = Mathf.Clamp01(hp / hpMax);

        GUILayout.Label(NjordText.L("njord_hud_hp", hp.ToString("F0"), hpMax.ToString("F0"), (hpPct * 100f).ToString("F1")), _labelStyle);

        // The bar sits 2 px under the HP label's rect. GUI.Box is not a layout call, so Space(22)
        // reserves the vertical room the bar occupies.
        Rect labelRect = GUILayoutUtility.GetLastRect();
        // A 340 px bar starting at x = 10 leaves 10 px of margin on each side of the 360 px panel.
        float hpBarWidth  = 340f;
        float hpBarHeight = 10f;
        Rect barBg    = new Rect(10f, labelRect.yMax + 2f, hpBarWidth, hpBarHeight);
        Rect barFill  = new Rect(barBg.x, barBg.y, barBg.width * hpPct, barBg.height);

        GUI.Box(barBg,   GUIContent.none, _hpBgStyle);
        GUI.Box(barFill, GUIContent.none, _hpFillStyle);
        GUILayout.Space(22);

        // ---- Steering ----
        GUILayout.Label(Section("njord_hud_sec_steering"), _sectionStyle);

        string vanillaRudder = Njord_Telemetry.RudderError ? "—" : Njord_Telemetry.RudderVanilla.ToString("F2");
        string njordRudder   = Njord_Telemetry.RudderError ? "—" : Njord_Telemetry.RudderNjord.ToString("F2");

        GUILayout.BeginHorizontal();
        // A fixed first-column width keeps the second column aligned across the steering and speed
        // rows.
        GUILayout.Label(NjordText.L("njord_hud_rudder_vanilla", vanillaRudder), _labelStyle, GUILayout.Width(COL_WIDTH));
        GUILayout.Label(NjordText.L("njord_hud_rudder_njord", njordRudder), _labelStyle);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label(NjordText.L("njord_hud_mult", Njord_Telemetry.SteeringMultiplier.ToString("F2")), _labelStyle, GUILayout.Width(COL_WIDTH));
        // The three format sections handle positive, negative and zero: 0.5 → "+0.50", -0.25 →
        // "-0.25", 0 → "0.00".
        GUILayout.Label(NjordText.L("njord_hud_gain", Njord_Telemetry.SteeringGainPerSecond.ToString("+0.00;-0.00;0.00")), _labelStyle);
        GUILayout.EndHorizontal();

        GUILayout.Space(4);

        // ---- Speed ----
        GUILayout.Label(Section("njord_hud_sec_speed"), _sectionStyle);

        string njordSpeed  = Njord_Telemetry.SpeedError ? "—" : Njord_Telemetry.NjordSpeedCurr.ToString("F1");
        string mortalSpeed = Njord_Telemetry.SpeedError ? "—" : Njord_Telemetry.MortalSpeedCurr.ToString("F1");
        // The difference is taken from unrounded speeds, so it can differ by 0.1 from subtracting
        // the two displayed values.
        string speedDiff   = Njord_Telemetry.SpeedError ? "—" : (Njord_Telemetry.NjordSpeedCurr - Njord_Telemetry.MortalSpeedCurr).ToString("0.0");

        GUILayout.BeginHorizontal();
        GUILayout.Label(NjordText.L("njord_hud_speed_njord", njordSpeed),    _labelStyle, GUILayout.Width(COL_WIDTH));
        GUILayout.Label(NjordText.L("njord_hud_speed_mortal", mortalSpeed), _labelStyle);
        GUILayout.EndHorizontal();
        GUILayout.Label(NjordText.L("njord_hud_gift", speedDiff), _labelStyle);

        GUILayout.Space(4);

        // ---- Wind ----
        GUILayout.Label(Section("njord_hud_sec_wind"), _sectionStyle);

        GUILayout.Label(NjordText.L("njord_hud_ui_blend", Njord_Telemetry.WindUIBlend.ToString("F2")), _labelStyle);
        // Only the r, g and b channels are shown; alpha is left out.
        GUILayout.Label(NjordText.L("njord_hud_ui_color",
            Njord_Telemetry.WindUIColor.r.ToString("F2"),
            Njord_Telemetry.WindUIColor.g.ToString("F2"),
            Njord_Telemetry.WindUIColor.b.ToString("F2")),
            _labelStyle);

        GUILayout.Space(6);

        // ---- Footer ----
        GUILayout.Label(NjordText.L("njord_hud_footer"), _smallLabelStyle);

        GUILayout.EndVertical();
        GUILayout.EndArea();

        // Called after EndArea so that mouse positions are in the same coordinates as _hudRect.
        // Labels do not consume mouse events, so a click anywhere on the panel still reaches the
        // drag handling.
        HandleDragging();
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// Builds a section header whose rule stretches to fill the panel's inner width,
    /// measured with the section style so titles of any rendered width line up.
    /// </summary>
    private static string Section(string key)
    {
        string title = NjordText.L(key);
        string prefix = "── " + title + " ";

        // Measures the prefix in the section style and fills the remaining width up to 336 px with
        // dashes. For example, a 96 px prefix and 8 px dash give (336 − 96) / 8 = 30 dashes. The
        // clamp keeps the count between 3 and 60, and the minimum dash width of 1 avoids dividing
        // by zero.
        float remaining = 336f - _sectionStyle.CalcSize(new GUIContent(prefix)).x;
        float dashWidth = Mathf.Max(1f, _sectionStyle.CalcSize(new GUIContent("─")).x);

        int count = Mathf.FloorToInt(remaining / dashWidth);
        return prefix + new string('─', Mathf.Clamp(count, 3, 60));
    }

    private static void HandleDragging()
    {
        Event e = Event.current;
        if (e == null) return;

        // Only a left-button press inside the panel starts a drag; Use() stops other GUI code from
        // handling the same click.
        if (e.type == EventType.MouseDown && e.button == 0 && _hudRect.Contains(e.mousePosition))
        {
            _dragging = true;
            _dragStartMouse = e.mousePosition;
            _dragStartHud   = new Vector2(_hudRect.x, _hudRect.y);

            e.Use();
        }

        if (_dragging && e.type == EventType.MouseDrag && e.button == 0)
        {
            // The position is recomputed from the saved start points instead of adding small
            // steps, so rounding errors do not build up over a long drag.
            Vector2 delta = e.mousePosition - _dragStartMouse;
            _hudRect.x = _dragStartHud.x + delta.x;
            _hudRect.y = _dragStartHud.y + delta.y;

            e.Use();
        }

        // Match against rawType too, so a mouse release that has already been
        // used still ends the drag.
        if (_dragging && (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp))
        {
            // The config is written once, on release, rather than on every drag event.
            _dragging = false;
            Plugin.HudPositionX.Value = _hudRect.x;
            Plugin.HudPositionY.Value = _hudRect.y;

            e.Use();
        }
    }

    /// <summary>
    /// The flag is set before any style is built, so this work happens once per session.
    /// </summary>
    private static void CreateStylesIfNeeded()
    {
        if (_stylesCreated) return;
        _stylesCreated = true;

        _headerStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize  = 16,
            fontStyle = FontStyle.Bold,
            normal    = { textColor = new Color(0.90f, 0.80f, 0.50f) }
        };

        _headerNameStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize  = 14,
            fontStyle = FontStyle.Bold,
            normal    = { textColor = new Color(0.90f, 0.80f, 0.50f) }
        };

        _sectionStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize  = 13,
            fontStyle = FontStyle.Bold,
            normal    = { textColor = new Color(0.85f, 0.75f, 0.55f) }
        };

        _labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            normal   = { textColor = new Color(0.95f, 0.90f, 0.80f) }
        };

        _smallLabelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            normal   = { textColor = new Color(0.95f, 0.90f, 0.80f) }
        };

        // A 1×1 texture serves as a solid-colour box background; Apply uploads the SetPixel
        // change, without which the texture would not show the new colour.
        var hpBgTex = new Texture2D(1, 1);
        hpBgTex.SetPixel(0, 0, new Color(0.2f, 0.05f, 0.05f, 0.8f));
        hpBgTex.Apply();

        _hpBgStyle = new GUIStyle(GUI.skin.box);
        _hpBgStyle.normal.background = hpBgTex;

        var hpFillTex = new Texture2D(1, 1);
        hpFillTex.SetPixel(0, 0, new Color(0.1f, 0.7f, 0.1f, 0.9f));
        hpFillTex.Apply();

        _hpFillStyle = new GUIStyle(GUI.skin.box);
        _hpFillStyle.normal.background = hpFillTex;
    }

    private const float WIDTH       = 360f;
    private const float BASE_HEIGHT = 570f;
    private const float EXTRA_HEIGHT_CM          = 1f;
    private const float ASSUMED_DPI              = 96f;

    private static bool _initialized   = false;
    private static bool _hudCreated    = false;
    private static bool _stylesCreated = false;
    private static bool _dragging      = false;

    /// <summary>
    /// Shared by the clamping and drawing in OnGUI, the dragging code and the saved config
    /// position.
    /// </summary>
    private static Rect    _hudRect;
    private static Vector2 _dragStartMouse;
    private static Vector2 _dragStartHud;

    private static GUIStyle _headerStyle;
    private static GUIStyle _headerNameStyle;
    private static GUIStyle _sectionStyle;
    private static GUIStyle _labelStyle;
    private static GUIStyle _smallLabelStyle;
    private static GUIStyle _hpBgStyle;
    private static GUIStyle _hpFillStyle;

    /// <summary>
    /// Black at 70 % opacity, applied as a tint to the background box.
    /// </summary>
    private static readonly Color _bgColor = new Color(0f, 0f, 0f, 0.70f);
}
