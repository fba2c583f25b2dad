/*
 * While a local player exists, Njord_ShipControlTracker.CurrentController is non-zero and the
 * user's HUD setting is on, draws a bold white text hint showing how to release ship control.
 */
using UnityEngine;
using Njord.Core;

namespace Njord.HUD
{
    public static class NjordReleaseIndicator
    {
        private static GUIStyle labelStyle;

        private static void EnsureStyle()
        {
            // Built once on the first draw and reused. GUI.skin is only readable from OnGUI code.
            if (labelStyle != null) return;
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
            if (Njord_ShipControlTracker.CurrentController == 0L) return;
            if (!Plugin.HudEnabledByUser.Value) return;

            EnsureStyle();
            // Bottom-left corner of the screen.
            float x = 40f;
            // Placed 220 pixels above the bottom edge, so it follows the screen height.
            float y = Screen.height - 220f;
            GUI.Label(new Rect(x, y, 400f, 40f), Njord.Core.NjordText.L("njord_hud_release"), labelStyle);
        }
    }
}
