using Njord.Core;
using UnityEngine;

namespace Njord.HUD;

public static class NjordReleaseIndicator
{
    // Style reused every frame to avoid GUI.skin allocations.
    static GUIStyle labelStyle;

    static void EnsureStyle()
    {
        if (labelStyle != null)
            return;

        labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };
    }

    public static void Draw()
    {
        if (Player.m_localPlayer == null) return;

        // Show only while steering and only if the player still wants the HUD.
        if (Njord_ShipControlTracker.CurrentController == 0L) return;
        if (!Plugin.HudEnabledByUser.Value) return;

        EnsureStyle();

        const float x = 40f;
        // Anchored 220 pixels above the bottom edge, so it follows the window height.
        float y = Screen.height - 220f;
        GUI.Label(new Rect(x, y, 400f, 40f), "Release [E] to leave helm", labelStyle);
    }
}
