using System;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// ImGui submits clicks without consuming Input.GetKey for the same frame.
    /// Eat mouse/key events outside the protected screen areas while our UI is open.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class ImGuiInputSwallower : MonoBehaviour
    {
        /// <summary>
        /// Supplied by the UI. If it is null or returns null, nothing is protected and every event
        /// is eaten.
        /// </summary>
        internal static Func<Rect[]> GetProtectedScreenRects;

        private void OnGUI()
        {
            if (!ModUiState.IsModUiOpen)
                return;

            Event e = Event.current;
            // Repaint and Layout must pass through, or IMGUI would stop drawing.
            if (e == null || e.type == EventType.Repaint || e.type == EventType.Layout)
                return;

            if (IsOverProtectedUi(e.mousePosition))
                return;

            // Marks the event as used so other IMGUI code does not act on clicks and keys outside
            // our windows.
            e.Use();
        }

        private static bool IsOverProtectedUi(Vector2 screenPos)
        {
            Rect[] rects = GetProtectedScreenRects?.Invoke();
            if (rects == null)
                return false;

            for (int i = 0; i < rects.Length; i++)
            {
                if (rects[i].Contains(screenPos))
                    return true;
            }

            return false;
        }
    }
}
