/*
 * Wraps one IMGUI window, with its own id, inside the themed gilt frame, and stores its position
 * in two BepInEx float config entries that it reads through getters. Open sets the size and the
 * place, either from the saved values or centred on the screen, and resets the scroll. Draw is
 * called on every OnGUI pass with a title, header and body callbacks and a status text. It stores
 * these for the DrawWindow callback, runs GUI.Window, keeps the window on screen and reports a
 * close click one call later. Position saves wait while the mouse button is held, and they are
 * written on release or in Closing.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Njord.Core;

namespace Njord.HUD
{
    /// <summary>
    /// Window chrome for Njord's desk panels.
    ///
    ///  1. The header stays pinned above the scroll view, and the body scrolls on its own scrollbar.
    ///  2. A status line, a close button and a footer hint line sit below the body.
    ///  3. The window is kept on screen and never taller than the screen.
    ///  4. The position is saved once the drag is released, and again on closing.
    /// </summary>
    public sealed class NjordWindow
    {
        private readonly int _id;
        private readonly float _width;
        private readonly float _designHeight;
        /// <summary>
        /// Getters for the saved X and Y entries. A getter may return null, and then nothing is
        /// loaded or saved.
        /// </summary>
        private readonly Func<ConfigEntry<float>> _x;
        private readonly Func<ConfigEntry<float>> _y;

        private Rect _rect;
        private bool _positionDirty;
        private Vector2 _bodyScroll;

        private Action _header;
        private Action _body;
        private string _title;
        private string _status;

        private static GUIStyle _statusStyle;
        private static GUIStyle _tooltipStyle;

        /// <summary>
        /// The status-line style, copied from the theme's key style and rebuilt when
        /// the theme's font or font size changes.
        /// </summary>
        private static GUIStyle StatusStyle
        {
            get
            {
                if (_statusStyle == null || _statusStyle.font != SharedUI.GiltFrameTheme.Key.font
                    || _statusStyle.fontSize != SharedUI.GiltFrameTheme.Key.fontSize)
                    _statusStyle = new GUIStyle(SharedUI.GiltFrameTheme.Key) { wordWrap = true };
                return _statusStyle;
            }
        }

        public NjordWindow(string name, float width, float designHeight, Func<ConfigEntry<float>> x, Func<ConfigEntry<float>> y)
        {
            // The id is derived from the window name, so windows with different names get separate
            // IMGUI ids, while two windows with the same name would share one.
            _id = ("Njord_" + name).GetHashCode();
            _width = width;
            _designHeight = designHeight;
            _x = x;
            _y = y;
            _rect = new Rect(0f, 0f, width, designHeight);
        }

        public Rect Rect { get { return _rect; } }

        public void Open()
        {
            _bodyScroll = Vector2.zero;
            _positionDirty = false;
            // A missing entry or a negative value means no position has been saved, and the window
            // is centred.
            float x = _x()?.Value ?? -1f;
            float y = _y()?.Value ?? -1f;
            _rect.width = _width;
            // Never taller than the screen: the footer line and window controls stay on it.
            _rect.height = Mathf.Min(_designHeight, Mathf.Max(200f, Screen.height));
            // Centring a 560 pixel window on a 1920 pixel screen puts it at x = 680.
            _rect.x = x >= 0f ? x : (Screen.width - _rect.width) * 0.5f;
            _rect.y = y >= 0f ? y : (Screen.height - _rect.height) * 0.5f;
            FitToScreen();
        }

        public void Closing()
        {
            // Writes a move that happened during the last drag and hasn't been saved yet.
            SavePositionIfMoved();
        }

        /// <summary>
        /// True while the inventory, the game menu or the map is open.
        /// </summary>
        public static bool VanillaMenuOpen()
        {
            try
            {
                // If any of these checks throws, it is taken to mean that no menu is open.
                return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen();
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs one window for this frame. <paramref name="header"/> stays pinned above the scroll
        /// view; <paramref name="status"/> is shown on the status line below it.
        /// Returns true once after the player clicked the close button - reported on the
        /// next frame.
        /// </summary>
        public bool Draw(string title, Action header, Action body, string status)
        {
            SharedUI.GiltFrameTheme.EnsureBuilt(SharedUI.GiltFrameTheme.Gold);
            _title = title;
            _header = header;
            _body = body;
            _status = status;

            // The flag is read and cleared before GUI.Window runs, so a click recorded in this
            // call is returned by the next one.
            bool closed = _closeClicked;
            _closeClicked = false;

            // Running the fit before every draw keeps the window on screen when the screen size
            // changes.
            FitToScreen();
            Rect before = _rect;
            // GUIStyle.none leaves out IMGUI's own window background, because DrawWindow paints
            // the themed frame itself.
            _rect = GUI.Window(_id, _rect, DrawWindow, GUIContent.none, GUIStyle.none);
            // A change in position means the window was dragged. It is pulled back onto the screen
            // and marked for saving.
            if (_rect.x != before.x || _rect.y != before.y)
            {
                FitToScreen();
                _positionDirty = true;   // deferred until the drag releases
            }
            // The save waits until the left mouse button is up, so a drag writes the config once
            // and not on every frame.
            if (_positionDirty && !Input.GetMouseButton(0))
                SavePositionIfMoved();

            return closed;
        }

        private bool _closeClicked;

        private void DrawWindow(int id)
        {
            // The rectangle is local to the window, because GUI.Window draws its contents relative
            // to the window's top-left corner.
            Rect frame = new Rect(0f, 0f, _rect.width, _rect.height);
            SharedUI.GiltFrameTheme.DrawWindow(frame, _title);

            GUILayout.BeginArea(SharedUI.GiltFrameTheme.Body(frame));
            GUILayout.BeginVertical();

            string closeLabel = NjordText.L("njord_ui_close");

            // Errors from a callback are logged rather than thrown, so the rest of the window
            // still draws and the layout groups stay balanced.
            try { _header?.Invoke(); }
            catch (Exception e) { NjordDebug.Warn("[Window] " + e.Message); }

            // The scroll view takes whatever height is left and uses only the skin's vertical
            // scrollbar style.
            _bodyScroll = GUILayout.BeginScrollView(_bodyScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
            try { _body?.Invoke(); }
            catch (Exception e) { NjordDebug.Warn("[Window] " + e.Message); }
            GUILayout.EndScrollView();

            if (!string.IsNullOrEmpty(_status))
            {
                GUILayout.Space(4);
                GUILayout.Label(_status, StatusStyle);
            }

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // The click only sets a flag; the owner closes the window when Draw returns true.
            if (GUILayout.Button(new GUIContent(closeLabel, NjordText.L("njord_ui_close_tip")), SharedUI.GiltFrameTheme.Button, GUILayout.Width(140)))
                _closeClicked = true;
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.EndArea();

            // Footer hint line.
            GUI.Label(SharedUI.GiltFrameTheme.FooterLine(frame), NjordText.L("njord_ui_footer"), SharedUI.GiltFrameTheme.Footer);

            // Drawn after all the controls, so the tooltip appears on top of them.
            DrawFloatingTooltip(frame);

            // Registered last, so the controls above get their clicks before a drag can start on
            // the same spot.
            GUI.DragWindow(new Rect(0f, 0f, frame.width, frame.height));
        }

        private void FitToScreen()
        {
            _rect.height = Mathf.Min(_designHeight, Mathf.Max(200f, Screen.height));
            // For example, with a screen 1920 pixels wide and a window 560 wide, x is clamped to
            // between 0 and 1360.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - _rect.height));
        }

        private void SavePositionIfMoved()
        {
            // Clearing the flag first means a missing entry doesn't cause a retry on every frame.
            if (!_positionDirty) return;
            _positionDirty = false;
            ConfigEntry<float> xEntry = _x();
            ConfigEntry<float> yEntry = _y();
            if (xEntry == null || yEntry == null) return;
            // The position is saved in whole pixels, and an entry is set only when its value
            // actually differs.
            float x = Mathf.Round(_rect.x);
            float y = Mathf.Round(_rect.y);
            if (xEntry.Value != x) xEntry.Value = x;
            if (yEntry.Value != y) yEntry.Value = y;
        }

        /// <summary>
        /// Draws the hovered control's tooltip next to the mouse, kept inside the window.
        /// </summary>
        private static void DrawFloatingTooltip(Rect win)
        {
            if (string.IsNullOrEmpty(GUI.tooltip)) return;
            // The style is built again if its background texture has gone.
            if (_tooltipStyle == null || _tooltipStyle.normal.background == null)
            {
                Texture2D background = new Texture2D(1, 1);
                background.SetPixel(0, 0, new Color(0.1f, 0.08f, 0.05f, 0.97f));
                background.Apply();
                _tooltipStyle = new GUIStyle(SharedUI.GiltFrameTheme.Note)
                {
                    wordWrap = true,
                    padding = new RectOffset(9, 9, 7, 7),
                    normal = { background = background, textColor = new Color(0.92f, 0.87f, 0.74f, 1f) }
                };
            }
            GUIContent content = new GUIContent(GUI.tooltip);
            // The width is capped at 300 pixels, or at the window width less 24 in a narrower
            // window.
            float width = Mathf.Min(300f, win.width - 24f);
            float height = _tooltipStyle.CalcHeight(content, width);
            Vector2 mouse = Event.current.mousePosition;
            Rect box = new Rect(mouse.x + 16f, mouse.y + 24f, width, height);
            // For example, in a 560 pixel window with a 300 pixel tip and the mouse at x = 400,
            // the box would end at 716, so it moves back to x = 252.
            if (box.xMax > win.width - 8f) box.x = Mathf.Max(8f, win.width - 8f - width);
            // A tip that would run past the bottom is flipped to sit above the cursor.
            if (box.yMax > win.height - 8f) box.y = mouse.y - height - 10f;
            GUI.Label(box, content, _tooltipStyle);
        }
    }
}
