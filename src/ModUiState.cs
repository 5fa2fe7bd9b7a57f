namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>Central open/close — never gate freeze or ImGui by scene or engine pause state.</summary>
    internal static class ModUiState
    {
        internal static bool IsModUiOpen { get; private set; }
        internal static bool IsMainWindowOpen { get; private set; }
        internal static bool IsPngEditorOpen { get; private set; }

        /// <summary>
        /// The only writer of these flags. IsModUiOpen is true while either window is open.
        /// </summary>
        internal static void Sync(bool mainWindowOpen, bool pngEditorOpen)
        {
            IsMainWindowOpen = mainWindowOpen;
            IsPngEditorOpen = pngEditorOpen;
            IsModUiOpen = mainWindowOpen || pngEditorOpen;
        }
    }
}
