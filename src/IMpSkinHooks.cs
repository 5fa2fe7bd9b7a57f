/*
 * Contract through which sprite replacement defers to a multiplayer layer: whether a session is
 * active, which body or limb is local, and notices when the local set, a preview or a save
 * changes.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    internal interface IMpSkinHooks
    {
        bool IsActive { get; }
        bool IsLocalBody(Body body);
        bool IsLocalLimb(Limb limb);
        Body GetLocalBody();
        /// <summary>
        /// Receives the set name and the live sprite map, and applies them itself in place of the
        /// single-player path.
        /// </summary>
        void ApplyLocalSkin(string setName, IReadOnlyDictionary<string, Sprite> sprites);
        void OnLocalSetChanged(string setName);
        void OnLivePreview(string setName, string spriteName, byte[] pngBytes);
        void OnSpriteSaved(string setName);
    }
}
