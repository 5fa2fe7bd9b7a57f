/*
 * Adds a sprite-editor button to the game's pause menu by cloning one of its own buttons. When a
 * PauseHandler wakes, the cached state is reset for that instance. Just before its Start runs,
 * TryInject reuses a clone already in the list or builds one from the Settings button, falling
 * back to the first non-null button. The clone gets a fixed position, the icon from
 * PauseButtonIcon, its own tooltip and a click handler that invokes the callback given to Setup.
 * If no template or icon is found, nothing is added.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CasualtiesUnknown.PlayerCustomizer;

internal static class PauseMenuButtonInjector
{
    /// <summary>
    /// This name marks the clone so TryInject can recognise it among pause.buttons and never add a
    /// second copy.
    /// </summary>
    internal const string InjectedObjectName = "SpriteCustomizer";

    /// <summary>
    /// Anchored position in the template's anchor space, applied to every clone.
    /// </summary>
    private static readonly Vector2 ButtonAnchoredPosition = new(370f, -210f);
    private static Action _onClick;
    private static PauseHandler _pauseHandler;
    private static bool _injected;

    internal static bool IsInjected => _injected;
    internal static RectTransform InjectedButton { get; private set; }

    internal static void Setup(Action onClick)
    {
        _onClick = onClick;
    }

    /// <summary>
    /// A new PauseHandler means a new menu hierarchy, so the previous button reference and injected
    /// flag no longer apply and are cleared.
    /// </summary>
    internal static void OnPauseHandlerAwake(PauseHandler pause)
    {
        if (_pauseHandler != pause)
        {
            _pauseHandler = pause;
            _injected = false;
            InjectedButton = null;
        }
    }

    internal static void TryInject(PauseHandler pause)
    {
        if (pause == null || pause.buttons == null)
            return;

        // Covers a Start call on a handler whose Awake was not seen, so state never refers to a
        // different menu.
        if (_pauseHandler != pause)
            OnPauseHandlerAwake(pause);

        // A clone already in the list means this menu is done, and the method returns without
        // cloning again.
        for (var i = 0; i < pause.buttons.Count; i++)
        {
            var existing = pause.buttons[i];
            if (existing != null && existing.name == InjectedObjectName)
            {
                _injected = true;
                InjectedButton = existing;
                return;
            }
        }

        var template = FindTemplate(pause);
        if (template == null)
        {
            Plugin.Log?.LogWarning("Pause menu template button not found — keeping IMGUI overlay.");
            return;
        }

        // Without an icon the button is not built at all.
        if (!PauseButtonIcon.TryLoad(Plugin.Log, out var icon))
            return;

        try
        {
            InjectFromTemplate(pause, template, icon);
            _injected = true;
            Plugin.Log?.LogInfo($"Native pause button injected at ({ButtonAnchoredPosition.x}, {ButtonAnchoredPosition.y}).");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"Native pause button injection failed: {ex.Message}");
        }
    }

    private static RectTransform FindTemplate(PauseHandler pause)
    {
        for (var i = 0; i < pause.buttons.Count; i++)
        {
            var candidate = pause.buttons[i];
            if (candidate == null)
                continue;
            if (candidate.name == "Settings")
                return candidate;
        }

        // Second pass: when no button is named Settings, the first non-null button serves as the
        // template.
        for (var i = 0; i < pause.buttons.Count; i++)
        {
            var candidate = pause.buttons[i];
            if (candidate != null)
                return candidate;
        }

        return null;
    }

    private static void InjectFromTemplate(PauseHandler pause, RectTransform template, Sprite icon)
    {
        // Parenting to the template's parent with worldPositionStays false keeps the clone in the
        // same layout space as the original buttons.
        var clone = UnityEngine.Object.Instantiate(template.gameObject, template.parent, false);
        clone.name = InjectedObjectName;
        clone.SetActive(true);

        var rt = clone.GetComponent<RectTransform>();
        rt.anchorMin = template.anchorMin;
        rt.anchorMax = template.anchorMax;
        rt.pivot = template.pivot;
        rt.sizeDelta = template.sizeDelta;
        rt.localRotation = template.localRotation;
        rt.localScale = Vector3.zero;
        rt.anchoredPosition = ButtonAnchoredPosition;

        ApplyIcon(clone, icon);
        ConfigureTooltip(clone);
        RewireClick(clone);

        // Running as a Harmony prefix means the clone is already in pause.buttons when the
        // original Start processes that list.
        pause.buttons.Add(rt);
        InjectedButton = rt;
        // Sibling index one past the template places the clone right after it in the hierarchy,
        // which also sets its draw order among siblings.
        clone.transform.SetSiblingIndex(template.GetSiblingIndex() + 1);
    }

    private static void ApplyIcon(GameObject clone, Sprite icon)
    {
        Image circle = null;
        Image gearChild = null;
        // Inactive children are included so an icon image that is currently hidden can still be
        // found.
        var images = clone.GetComponentsInChildren<Image>(true);
        for (var i = 0; i < images.Length; i++)
        {
            var img = images[i];
            if (img == null || img.sprite == null)
                continue;
            var spriteName = img.sprite.name ?? string.Empty;
            // A sprite name containing Circle marks the round background, which is never replaced.
            // Of the images whose sprite names match the menu icon names, the last one in
            // hierarchy order becomes the target.
            if (spriteName.IndexOf("Circle", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                circle = img;
                continue;
            }

            if (spriteName.IndexOf("pauseMenu", StringComparison.OrdinalIgnoreCase) >= 0
                || spriteName.IndexOf("Settings", StringComparison.OrdinalIgnoreCase) >= 0
                || spriteName.IndexOf("Return", StringComparison.OrdinalIgnoreCase) >= 0
                || spriteName.IndexOf("Exit", StringComparison.OrdinalIgnoreCase) >= 0)
                gearChild = img;
        }

        // Fallback: the smallest image by positive area, excluding the background. For sizes 40×40
        // and 20×20, the 400-unit image is chosen. Zero-area images are skipped.
        var target = gearChild;
        if (target == null)
        {
            var smallestArea = float.MaxValue;
            for (var k = 0; k < images.Length; k++)
            {
                var img = images[k];
                if (img == null || img == circle)
                    continue;
                var size = img.rectTransform.sizeDelta;
                var area = Mathf.Abs(size.x * size.y);
                if (area <= 0f || area >= smallestArea)
                    continue;
                smallestArea = area;
                target = img;
            }
        }

        if (target == null)
            return;

        target.sprite = icon;
        target.preserveAspect = true;
        // White removes any tint inherited from the template so the icon shows its own colours.
        target.color = UnityEngine.Color.white;
    }

    private static void ConfigureTooltip(GameObject clone)
    {
        var tip = clone.GetComponent<UITooltip>();
        if (tip == null)
            return;

        // skipLocale lets the fixed English texts show as written instead of being treated as
        // localisation keys.
        tip.skipLocale = true;
        tip.tipName = "Edit Sprite";
        tip.tipDesc = "Player Customizer";
    }

    private static void RewireClick(GameObject clone)
    {
        var button = clone.GetComponent<Button>();
        if (button == null)
            return;

        // Listeners set in the inspector are serialized and are not removed by RemoveAllListeners,
        // so each one is switched off explicitly. Otherwise the clone would still fire the
        // template's action, such as opening Settings.
        var count = button.onClick.GetPersistentEventCount();
        for (var i = 0; i < count; i++)
            button.onClick.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
        button.onClick.RemoveAllListeners();
        // The template may have been non-interactable, so the clone is enabled explicitly.
        button.interactable = true;
        button.onClick.AddListener(OnInjectedClick);
    }

    private static void OnInjectedClick()
    {
        // Sound errors are swallowed so a missing camera or audio problem never stops the callback
        // below.
        try
        {
            if (PlayerCamera.main != null)
                PlayerCamera.main.PlayUISound(PlayerCamera.UISoundType.UIConfirm, 0.6f);
        }
        catch
        {
        }

        try
        {
            _onClick?.Invoke();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"Pause sprite button click failed: {ex.Message}");
        }
    }
}

/// <summary>
/// Resets the injection state when a new PauseHandler wakes up.
/// </summary>
[HarmonyPatch(typeof(PauseHandler), "Awake")]
internal static class PauseHandlerAwakePatch
{
    /// <summary>
    /// Postfix runs after the game's own Awake, so the new instance is fully set up when state is
    /// reset.
    /// </summary>
    private static void Postfix(PauseHandler __instance)
    {
        PauseMenuButtonInjector.OnPauseHandlerAwake(__instance);
    }
}

/// <summary>
/// Injects the sprite button before PauseHandler.Start runs.
/// </summary>
[HarmonyPatch(typeof(PauseHandler), "Start")]
internal static class PauseHandlerStartPatch
{
    /// <summary>
    /// Prefix means injection happens before the handler's Start logic runs.
    /// </summary>
    private static void Prefix(PauseHandler __instance)
    {
        PauseMenuButtonInjector.TryInject(__instance);
    }
}
