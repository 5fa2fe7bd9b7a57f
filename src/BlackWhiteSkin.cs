/*
 * Draws the mod's IMGUI in a black-and-white look, using one lazily built skin and a 1x1 white
 * texture. Push saves GUI.skin and the three GUI colours on a stack and installs the skin with
 * white content. Pop restores the latest save, so calls must pair and may nest. The style
 * properties and the drawing helpers call EnsureSkin first, so any of them may run before Push,
 * and all outlines, crosses and lines come from stretching the white texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// The mod's look: black panels and buttons with white text and white outlines. Push and Pop
    /// bracket the mod's drawing so the game's own GUI state comes back afterwards.
    /// </summary>
    internal static class BlackWhiteSkin
    {
        /// <summary>
        /// One entry per Push not yet matched by a Pop.
        /// </summary>
        private static readonly Stack<SavedState> Saved = new Stack<SavedState>();
        private static GUISkin _skin;
        private static Texture2D _white;
        private static GUIStyle _headerStyle;
        private static GUIStyle _textFieldStyle;

        private struct SavedState
        {
            internal GUISkin Skin;
            internal Color Color;
            internal Color BackgroundColor;
            internal Color ContentColor;
        }

        internal static GUIStyle HeaderStyle
        {
            get
            {
                EnsureSkin();
                return _headerStyle;
            }
        }

        internal static GUIStyle TextFieldStyle
        {
            get
            {
                EnsureSkin();
                return _textFieldStyle;
            }
        }

        internal static void Push()
        {
            EnsureSkin();
            Saved.Push(new SavedState
            {
                Skin = GUI.skin,
                Color = GUI.color,
                BackgroundColor = GUI.backgroundColor,
                ContentColor = GUI.contentColor
            });
            GUI.skin = _skin;
            // Only the skin and the content colour change. GUI.color and backgroundColor stay as
            // the caller set them, though Pop restores all four.
            GUI.contentColor = Color.white;
        }

        internal static void Pop()
        {
            // An unmatched Pop does nothing, leaving the current GUI state in place.
            if (Saved.Count == 0)
                return;
            SavedState state = Saved.Pop();
            GUI.skin = state.Skin;
            GUI.color = state.Color;
            GUI.backgroundColor = state.BackgroundColor;
            GUI.contentColor = state.ContentColor;
        }

        /// <summary>A white outline drawn inside the rect.</summary>
        internal static void DrawBorder(Rect rect, float thickness)
        {
            EnsureSkin();
            // Four strips lie inside the rect and overlap at the corners. A thickness of half the
            // width or more fills the rect.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), _white);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), _white);
            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), _white);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), _white);
        }

        /// <summary>
        /// Both diagonals of the rect, stamped as squares of the line's thickness, since IMGUI draws
        /// no rotated lines without a matrix.
        /// </summary>
        internal static void DrawCloseX(Rect rect, float thickness)
        {
            EnsureSkin();
            // Squares are spaced about one thickness apart along the longer side. For a 20x20 rect
            // at thickness 3, steps = ceil(6.67) = 7, giving 8 squares per diagonal. The x offsets
            // run from 0 to 17, so every square stays inside the rect.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(rect.width, rect.height) / thickness));
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float x = rect.x + t * (rect.width - thickness);
                float down = rect.y + t * (rect.height - thickness);
                // The first diagonal runs from top-left to bottom-right, and this second one from
                // bottom-left to top-right.
                float up = rect.yMax - thickness - t * (rect.height - thickness);
                GUI.DrawTexture(new Rect(x, down, thickness, thickness), _white);
                GUI.DrawTexture(new Rect(x, up, thickness, thickness), _white);
            }
        }

        internal static void DrawHLine(Rect rect)
        {
            EnsureSkin();
            GUI.DrawTexture(rect, _white);
        }

        /// <summary>
        /// Built once and again after the engine dropped the textures, e.g. on a fresh start.
        /// </summary>
        private static void EnsureSkin()
        {
            // A destroyed Unity object compares equal to null, so losing either object rebuilds
            // everything.
            if (_skin != null && _white != null)
                return;

            _white = MakeTexture(Color.white);
            Texture2D black = MakeTexture(Color.black);
            _skin = new GUISkin();
            // HideAndDontSave keeps the skin and textures out of the hierarchy and out of scene
            // saves, and stops unused-asset unloading from freeing them.
            _skin.hideFlags = HideFlags.HideAndDontSave;
            // A null background makes labels transparent, while buttons, boxes and text fields sit
            // on black.
            _skin.label = Style(null, TextAnchor.UpperLeft);
            _skin.button = Style(black, TextAnchor.MiddleCenter);
            _skin.box = Style(black, TextAnchor.UpperCenter);
            _skin.textField = Style(black, TextAnchor.MiddleLeft);

            // Copies the label style, so it also has no background and has white text.
            _headerStyle = new GUIStyle(_skin.label)
            {
                fontSize = 26,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            _textFieldStyle = new GUIStyle(_skin.textField)
            {
                fontSize = 16,
                padding = new RectOffset(6, 6, 4, 4)
            };
        }

        private static GUIStyle Style(Texture2D background, TextAnchor alignment)
        {
            return new GUIStyle
            {
                alignment = alignment,
                fontSize = 16,
                normal = { background = background, textColor = Color.white }
            };
        }

        private static Texture2D MakeTexture(Color color)
        {
            // A 1x1 RGBA32 texture without mipmaps. Apply uploads the pixel so that drawing sees
            // it.
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }
    }
}
