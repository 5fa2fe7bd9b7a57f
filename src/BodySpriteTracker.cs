using System;
using System.Collections.Generic;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer;

/// <summary>
/// Drives one body's limb, tail and face sprites from a skin map, matched by sprite name like
/// SpriteService does for the player, and keeps reapplying it while tracking.
/// </summary>
internal sealed class BodySpriteTracker : MonoBehaviour
{
    private Body _body;
    private Dictionary<string, Sprite> _sprites;
    private bool _tracking;

    /// <summary>
    /// One tracker per body: a later call reuses it with the new map.
    /// </summary>
    internal static BodySpriteTracker Attach(Body body, Dictionary<string, Sprite> sprites)
    {
        var tracker = body.GetComponent<BodySpriteTracker>();
        if (tracker == null)
            tracker = body.gameObject.AddComponent<BodySpriteTracker>();
        tracker._body = body;
        tracker._sprites = sprites;
        tracker._tracking = true;
        tracker.Apply(tracker.Lookup);
        return tracker;
    }

    internal void UpdateSprite(string spriteName, Sprite sprite)
    {
        if (_tracking)
            Apply(name => name == spriteName ? sprite : null);
    }

    internal void StopTracking() => _tracking = false;

    private void LateUpdate()
    {
        if (_tracking)
            Apply(Lookup);
    }

    private Sprite Lookup(string spriteName) =>
        _sprites != null && _sprites.TryGetValue(spriteName, out var sprite) ? sprite : null;

    private void Apply(Func<string, Sprite> lookup)
    {
        if (_body == null)
            return;

        // Names the map lacks, and entries whose PNG did not decode, keep the body's own sprite.
        Sprite Swap(Sprite original)
        {
            var replacement = original != null ? lookup(original.name) : null;
            return replacement != null ? replacement : original;
        }

        foreach (var limb in _body.GetComponentsInChildren<Limb>(true))
            SwapRenderer(limb.GetComponent<SpriteRenderer>(), Swap);
        foreach (var tail in _body.GetComponentsInChildren<TailScript>(true))
            SwapRenderer(tail.GetComponent<SpriteRenderer>(), Swap);

        foreach (var face in _body.GetComponentsInChildren<FacialExpression>(true))
        {
            face.defaultHead = Swap(face.defaultHead);
            face.defaultHeadMouth = Swap(face.defaultHeadMouth);
            face.defaultHeadMouthHalf = Swap(face.defaultHeadMouthHalf);
            face.eyesGone = Swap(face.eyesGone);
            face.eyesGoneHealed = Swap(face.eyesGoneHealed);
            for (var i = 0; i < face.disfiguredHead.Length; i++)
                face.disfiguredHead[i] = Swap(face.disfiguredHead[i]);
            for (var i = 0; i < face.disfiguredHeadHeal.Length; i++)
                face.disfiguredHeadHeal[i] = Swap(face.disfiguredHeadHeal[i]);
            for (var i = 0; i < face.eyeList.Count; i++)
            {
                var eye = face.eyeList[i];
                eye.front = Swap(eye.front);
                eye.back = Swap(eye.back);
                face.eyeList[i] = eye;
            }
        }
    }

    private static void SwapRenderer(SpriteRenderer renderer, Func<Sprite, Sprite> swap)
    {
        if (renderer != null && renderer.sprite != null)
            renderer.sprite = swap(renderer.sprite);
    }
}
