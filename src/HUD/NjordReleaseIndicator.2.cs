/*
 * Draws a bold white hint near the bottom-left corner telling the player to release E to leave the
 * helm. It shows only while the tracked controller is nonzero and the user's HUD setting is on.
 */
using UnityEngine;
using Njord;

namespace Njord.HUD
{
    // Tells the player how to step off the helm. Drawn from the IMGUI pass.
    public static class NjordReleaseIndicator
    {
        private static GUIStyle labelStyle;

        /// <summary>
        /// Built on the first Draw, because GUI.skin is readable only inside an OnGUI pass; later
        /// calls reuse the style.
        /// </summary>
        private static void EnsureStyle()
        {
            if (labelStyle != null) return;
            labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white },
            };
        }

        public static void Draw()
        {
            if (Player.m_localPlayer == null) return;
            if (Njord_ShipControlTracker.CurrentController == 0) return;
            if (!Plugin.HudEnabledByUser.Value) return;
            EnsureStyle();

            const float leftX = 40f;
            const float bottomOffset = 220f;
            // Measured up from the bottom, so on a 1080-pixel screen the label's top sits at y
            // 860.
            float labelY = Screen.height - bottomOffset;
            GUI.Label(new Rect(leftX, labelY, 400f, 40f), "Release [E] to leave helm", labelStyle);
        }
    }
}
