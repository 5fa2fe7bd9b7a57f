/*
 * Loads the pause-menu button icon once from the plugin's CustomSprites folder and caches the
 * resulting sprite for every later call. If the file is missing, fails to decode or throws, a
 * warning is logged, false is returned and nothing is cached, so the next call tries the disk
 * again.
 */
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer;

/// <summary>
/// Loads Icon.png from CustomSprites with pixel-perfect filtering.
/// </summary>
internal static class PauseButtonIcon
{
    private const float SpritePpu = 33.333332f;
    private static Sprite _sprite;

    internal static string IconPath =>
        Path.Combine(BepInEx.Paths.PluginPath, "CustomSprites", "Icon.png");

    internal static bool TryLoad(ManualLogSource log, out Sprite sprite)
    {
        // The cache makes repeat calls, such as one per pause-menu instance, cost nothing after
        // the first success.
        if (_sprite != null)
        {
            sprite = _sprite;
            return true;
        }

        sprite = null;
        var path = IconPath;
        if (!File.Exists(path))
        {
            log?.LogWarning($"Pause icon not found: {path}");
            return false;
        }

        try
        {
            // The 2×2 size is a placeholder that LoadImage replaces with the PNG's real
            // dimensions. Point filtering and clamping keep hard pixel edges.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            // A failed decode destroys the texture so no unused GPU texture is left behind.
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                log?.LogWarning($"Failed to decode pause icon: {path}");
                UnityEngine.Object.Destroy(tex);
                return false;
            }

            _sprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f),
                SpritePpu);
            sprite = _sprite;
            return true;
        }
        catch (Exception ex)
        {
            log?.LogWarning($"Pause icon load error: {ex.Message}");
            return false;
        }
    }
}
