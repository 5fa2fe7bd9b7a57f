using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// Per-body binding produced when a remote (or local) player's body spawns
    /// and a skin package arrives.
    /// </summary>
    internal sealed class PlayerSkinEntry
    {
        internal uint ClientId;
        internal Body Body;
        internal BodySpriteTracker Tracker;
        internal string SetName = string.Empty;
        /// <summary>
        /// Only entries with non-empty ZipBytes are pushed to newly joining clients.
        /// </summary>
        internal byte[] ZipBytes;
        /// <summary>
        /// Sprite lookups ignore case, so "Head" and "head" refer to the same sprite.
        /// </summary>
        internal Dictionary<string, Sprite> Sprites =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
    }
}
