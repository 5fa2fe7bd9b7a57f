/*
 * Blocks clicks from reaching the game's uGUI while the mod's own window is open over a visible
 * pause menu, and restores them afterwards. On entering the blocked state, every GraphicRaycaster
 * in the scene is recorded with its enabled flag and then disabled. Each frame while blocked,
 * those recorded raycasters are disabled again. On leaving, each one gets its recorded flag back.
 * Outside blocking, the EventSystem is checked every frame and re-activated if something turned it
 * off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CasualtiesUnknown.PlayerCustomizer;

/// <summary>
/// While the mod UI is open and the pause menu is visible, disable GraphicRaycasters;
/// otherwise restore them and keep the EventSystem healthy.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class PauseMenuInputGuard : MonoBehaviour
{
    private struct RaycasterState
    {
        internal GraphicRaycaster Target;
        internal bool WasEnabled;
    }

    /// <summary>
    /// Static so the recorded list survives the component being recreated. Awake then restores
    /// whatever an earlier instance left disabled.
    /// </summary>
    private static bool _blocking;
    private static readonly List<RaycasterState> _raycasters = new();

    private void Awake()
    {
        EndBlock();
    }

    private void LateUpdate()
    {
        if (ModUiState.IsModUiOpen && InGameOverlay.IsPauseMenuVisible())
        {
            // BeginBlock runs only on the transition into blocking, so original enabled flags are
            // captured once and never overwritten with the forced false values.
            if (!_blocking)
                BeginBlock();
            // Re-applied every frame because game code may re-enable a raycaster. Only raycasters
            // found at BeginBlock are tracked.
            EnforceBlock();
            return;
        }

        if (_blocking)
            EndBlock();

        EnsureEventSystemHealthy();
    }

    private static void BeginBlock()
    {
        _blocking = true;
        _raycasters.Clear();
        EnsureEventSystemHealthy();

        // The true argument includes inactive objects, so raycasters on hidden canvases are
        // recorded too and restored to their exact prior flag.
        var found = Object.FindObjectsOfType<GraphicRaycaster>(true);
        for (var i = 0; i < found.Length; i++)
        {
            var g = found[i];
            if (g == null)
                continue;
            _raycasters.Add(new RaycasterState { Target = g, WasEnabled = g.enabled });
            g.enabled = false;
        }
    }

    private static void EnforceBlock()
    {
        for (var i = 0; i < _raycasters.Count; i++)
        {
            var g = _raycasters[i].Target;
            if (g != null && g.enabled)
                g.enabled = false;
        }
    }

    private static void EndBlock()
    {
        for (var i = 0; i < _raycasters.Count; i++)
        {
            var state = _raycasters[i];
            // Destroyed raycasters compare equal to null in Unity and are skipped.
            if (state.Target != null)
                state.Target.enabled = state.WasEnabled;
        }

        _raycasters.Clear();
        _blocking = false;
        EnsureEventSystemHealthy();
    }

    /// <summary>
    /// Prefers the current EventSystem. If there is none, the first EventSystem returned by
    /// Resources.FindObjectsOfTypeAll, which also lists inactive ones, is activated and enabled.
    /// Any exception is logged rather than thrown, because this runs every frame.
    /// </summary>
    internal static void EnsureEventSystemHealthy()
    {
        try
        {
            var es = EventSystem.current;
            if (es != null)
            {
                EnableEventSystem(es);
                return;
            }

            var all = Resources.FindObjectsOfTypeAll<EventSystem>();
            for (var i = 0; i < all.Length; i++)
            {
                var candidate = all[i];
                if (candidate == null)
                    continue;
                EnableEventSystem(candidate);
                break;
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"EnsureEventSystemHealthy failed: {ex.Message}");
        }
    }

    private static void EnableEventSystem(EventSystem es)
    {
        if (!es.gameObject.activeInHierarchy)
            es.gameObject.SetActive(true);
        if (!es.enabled)
            es.enabled = true;
    }
}
