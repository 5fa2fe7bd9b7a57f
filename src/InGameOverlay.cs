/*
 * Draws an IMGUI button at a fixed screen rectangle that invokes a caller-supplied action. The
 * button appears only while the game's pause container is active, and only when
 * PauseMenuButtonInjector reports that it has not injected its own button. Draw has to be called
 * during an OnGUI pass. It wraps the drawing in BlackWhiteSkin Push and Pop, and it shrinks the
 * label's font until the label fits the button.
 */
using System;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// Mod button in the native pause menu (PauseHandler → pauseContainer).
    /// Shows only when that menu is visible. Fake overlay when runtime injection fails.
    /// </summary>
    internal sealed class InGameOverlay
    {
        internal const string ButtonLabel = "sprite";

        private const float ButtonX = 1827f;
        private const float ButtonY = 0f;
        private const float ButtonWidth = 93f;
        private const float ButtonHeight = 49f;

        private const int DefaultFontSize = 20;
        private const int MinFontSize = 8;

        // ------------------------------------------------------------------ visibility

        internal static bool IsPauseMenuVisible()
        {
            PauseHandler ph = PauseHandler.main;
            // Needs both the paused flag and an active pause container; a missing handler or a
            // missing container counts as not visible.
            if (ph == null || !ph.isPaused)
                return false;

            GameObject container = ph.pauseContainer;
            // activeSelf reads only the container's own active flag, not whether its parents are
            // active.
            return container != null && container.activeSelf;
        }

        internal static bool ShouldShow()
        {
            // Prefer runtime injection; IMGUI is a fallback if injection fails.
            if (PauseMenuButtonInjector.IsInjected)
                return false;

            return IsPauseMenuVisible();
        }

        // ------------------------------------------------------------------ draw

        internal void Draw(Action onClick)
        {
            if (!ShouldShow())
                return;

            Rect btnRect = new Rect(ButtonX, ButtonY, ButtonWidth, ButtonHeight);

            // Pop runs in finally, so the skin is restored even if the click callback throws.
            BlackWhiteSkin.Push();
            try
            {
                GUIStyle btnStyle = BuildButtonStyle(btnRect);
                // GUI.Button reports true on the frame the click happens; onClick may be null.
                if (GUI.Button(btnRect, ButtonLabel, btnStyle))
                    onClick?.Invoke();
                BlackWhiteSkin.DrawBorder(btnRect, 5f);
            }
            finally
            {
                BlackWhiteSkin.Pop();
            }
        }

        // ------------------------------------------------------------------ style helpers

        private static GUIStyle BuildButtonStyle(Rect rect)
        {
            // Leaves 6 px of padding on each side: the 93x49 button gives a 81x37 text area, and
            // Max keeps both limits at 8 or more for tiny rects.
            float maxW = Mathf.Max(8f, rect.width - 12f);
            float maxH = Mathf.Max(8f, rect.height - 12f);

            var style = new GUIStyle(GUI.skin.button)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                fontSize = DefaultFontSize,
            };

            style.fontSize = FitFontSize(ButtonLabel, style, maxW, maxH);
            return style;
        }

        private static int FitFontSize(string text, GUIStyle baseStyle, float maxW, float maxH)
        {
            // Steps down one point at a time from 20 to 8 and returns the first size whose
            // measured label fits both limits; if none fits, 8 is returned even though the label
            // overflows.
            for (int size = DefaultFontSize; size >= MinFontSize; size--)
            {
                // Mutates the style it is given; BuildButtonStyle then assigns the returned size
                // to that same style.
                baseStyle.fontSize = size;
                Vector2 s = baseStyle.CalcSize(new GUIContent(text));
                if (s.x <= maxW && s.y <= maxH)
                    return size;
            }

            return MinFontSize;
        }
    }
}
