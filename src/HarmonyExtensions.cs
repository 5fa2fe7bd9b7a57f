using HarmonyLib;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// UnpatchSelf as the mod loader's Harmony build names it; plain Harmony removes an owner's
    /// patches by its id.
    /// </summary>
    internal static class HarmonyExtensions
    {
        internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
