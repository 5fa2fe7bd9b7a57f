/*
 * Keeps one skin record per network client id: the body the client controls, its current sprite
 * map, set name, raw zip bytes and the tracker that draws those sprites on the body. Bodies and
 * skins can arrive in either order. Register, ApplyPackage and ApplySpritePatch each create the
 * entry on demand, and a tracker is attached once an entry has both a body and sprites. Remove and
 * Clear stop trackers before dropping entries, so no tracker is left running on a body after its
 * record is gone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer;

/// <summary>
/// Maps network clientId → Body + skin package.
/// </summary>
internal static class MultiplayerRegistry
{
    /// <summary>
    /// Static and keyed by client id, so there is at most one entry per client, and every method
    /// below updates that entry in place rather than replacing it.
    /// </summary>
    private static readonly Dictionary<uint, PlayerSkinEntry> Players = new();

    internal static IEnumerable<PlayerSkinEntry> All => Players.Values;

    internal static bool TryGet(uint clientId, out PlayerSkinEntry entry) =>
        Players.TryGetValue(clientId, out entry);

    internal static PlayerSkinEntry Register(uint clientId, Body body)
    {
        // Re-registering a known client keeps its sprites and swaps only the body.
        if (Players.TryGetValue(clientId, out var existing))
        {
            existing.Body = body;
            // Body is stored even when null. The tracker is rebuilt only when there is a body and
            // at least one sprite, and the old tracker is stopped first so two trackers never
            // drive the same entry.
            if (body != null && existing.Sprites.Count > 0)
            {
                existing.Tracker?.StopTracking();
                existing.Tracker = BodySpriteTracker.Attach(body, existing.Sprites);
            }
            return existing;
        }

        // A brand-new client has no sprites yet, so no tracker is attached here; ApplyPackage or
        // ApplySpritePatch attaches one later.
        var entry = new PlayerSkinEntry { ClientId = clientId, Body = body };
        Players[clientId] = entry;
        return entry;
    }

    internal static void Remove(uint clientId)
    {
        // Unknown ids are ignored, so removing twice is harmless.
        if (!Players.TryGetValue(clientId, out var entry))
            return;
        entry.Tracker?.StopTracking();
        Players.Remove(clientId);
    }

    internal static void Clear()
    {
        foreach (var entry in Players.Values)
            entry.Tracker?.StopTracking();
        Players.Clear();
    }

    internal static void ApplyPackage(uint clientId, PlayerSkinPackage package)
    {
        if (package == null) return;

        if (!Players.TryGetValue(clientId, out var entry))
        {
            entry = new PlayerSkinEntry { ClientId = clientId };
            Players[clientId] = entry;
        }

        // A full package replaces the whole sprite map instead of merging, so sprites missing from
        // the new package disappear.
        entry.SetName = package.SetName;
        entry.ZipBytes = package.ZipBytes;
        entry.Sprites.Clear();
        foreach (var kv in package.Sprites)
            entry.Sprites[kv.Key] = kv.Value;

        if (entry.Body != null)
            entry.Tracker = BodySpriteTracker.Attach(entry.Body, entry.Sprites);
    }

    internal static void ApplySpritePatch(uint clientId, string spriteName, byte[] pngBytes, string setName)
    {
        // The entry is created before the patch is validated, so an empty patch still leaves a
        // body-less, sprite-less record for this client.
        if (!Players.TryGetValue(clientId, out var entry))
        {
            entry = new PlayerSkinEntry { ClientId = clientId };
            Players[clientId] = entry;
        }

        var package = PlayerSkinPackage.FromSingleSprite(setName, spriteName, pngBytes);
        if (package == null) return;

        foreach (var kv in package.Sprites)
            entry.Sprites[kv.Key] = kv.Value;

        // With no body, the merged sprite waits in the map until Register attaches a tracker. With
        // a body, the first patch attaches a full tracker, and later patches push only the changed
        // sprite.
        if (entry.Body == null) return;
        if (entry.Tracker == null)
            entry.Tracker = BodySpriteTracker.Attach(entry.Body, entry.Sprites);
        else
            entry.Tracker.UpdateSprite(spriteName, entry.Sprites[spriteName]);
    }
}
