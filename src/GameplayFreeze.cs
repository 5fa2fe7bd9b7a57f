/*
 * Slows game time to a near-zero scale and skips the player camera's input, attack, mouse-over and
 * drag handling while the mod UI is open and the user's freeze toggle is on. IsFrozen combines
 * ModUiState with that toggle. OnModUiOpenChanged has to be called whenever the UI opens or
 * closes, so the previous time scale is captured when freezing and put back when closing. Each
 * fresh opening turns the freeze back on, even if the user had switched it off the time before.
 */
using HarmonyLib;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// Freezes player motion / gun aiming while the Player Customizer UI is open (MAIN or PNG),
    /// without using a pause overlay.
    /// </summary>
    internal static class GameplayFreeze
    {
        private const float FrozenTimeScale = 0.0001f;
        /// <summary>
        /// The scale in effect before freezing; it is meaningful only while _capturedScale is true.
        /// </summary>
        private static float _savedTimeScale = 1f;
        private static bool _capturedScale;
        private static bool _wasModUiOpen;

        internal static bool UserWantsFreeze { get; private set; } = true;

        internal static bool IsFrozen => ModUiState.IsModUiOpen && UserWantsFreeze;

        /// <summary>When frozen, game input is blocked but ImGui / our window still work.</summary>
        internal static bool ShouldBlockInput => IsFrozen;

        internal static void SetUserWantsFreeze(bool freeze)
        {
            UserWantsFreeze = freeze;
            Apply();
        }

        internal static void ToggleUserFreeze() => SetUserWantsFreeze(!UserWantsFreeze);

        internal static void OnModUiOpenChanged()
        {
            bool open = ModUiState.IsModUiOpen;
            // Only the closed-to-open transition resets the toggle, so repeated calls while the UI
            // stays open keep the user's choice.
            if (open && !_wasModUiOpen)
                UserWantsFreeze = true;

            _wasModUiOpen = open;
            if (open)
                Apply();
            else
                Restore();
        }

        internal static void Apply()
        {
            if (IsFrozen)
            {
                // Captures once per freeze and skips a scale already at or below the frozen value,
                // so a repeated Apply cannot overwrite the saved scale with the frozen one.
                if (!_capturedScale && Time.timeScale > FrozenTimeScale)
                {
                    _savedTimeScale = Time.timeScale;
                    _capturedScale = true;
                }

                Time.timeScale = FrozenTimeScale;
            }
            else
                Restore();
        }

        internal static void Restore()
        {
            // While PauseHandler.paused is set, the time scale is left untouched and the saved
            // value is discarded.
            if (PauseHandler.paused)
            {
                _capturedScale = false;
                return;
            }

            if (_capturedScale)
            {
                // A saved scale at or below the frozen value falls back to 1.
                Time.timeScale = _savedTimeScale > FrozenTimeScale ? _savedTimeScale : 1f;
                _capturedScale = false;
                return;
            }

            // With nothing captured, a scale still at the frozen value is reset to 1, e.g. when
            // the capture was discarded during a pause.
            if (Time.timeScale <= FrozenTimeScale)
                Time.timeScale = 1f;
        }

        [HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
        private static class BlockHandleInputPatch
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the original method, so this handler does
            /// not run while frozen; the three patches below work the same way.
            /// </summary>
            private static bool Prefix() => !GameplayFreeze.ShouldBlockInput;
        }

        [HarmonyPatch(typeof(PlayerCamera), "HandleAttacks")]
        private static class BlockHandleAttacksPatch
        {
            private static bool Prefix() => !GameplayFreeze.ShouldBlockInput;
        }

        [HarmonyPatch(typeof(PlayerCamera), "HandleMouseOver")]
        private static class BlockHandleMouseOverPatch
        {
            private static bool Prefix() => !GameplayFreeze.ShouldBlockInput;
        }

        [HarmonyPatch(typeof(PlayerCamera), "HandleDragging")]
        private static class BlockHandleDraggingPatch
        {
            private static bool Prefix() => !GameplayFreeze.ShouldBlockInput;
        }
    }
}
