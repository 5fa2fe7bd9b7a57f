/*
 * Rate-limits sends per sprite name. The first call for a name passes and opens a 0.25 s window,
 * and further calls for that name inside the window are refused. Unscaled time ignores
 * Time.timeScale, so a slowed game clock does not stretch the window.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>0.25s trailing debounce per sprite name while saving from PNG editor.</summary>
    internal sealed class LivePreviewDebouncer
    {
        private readonly Dictionary<string, float> _nextSendAt = new Dictionary<string, float>();
        private const float DelaySeconds = 0.25f;

        internal bool ShouldSend(string spriteName)
        {
            float now = Time.unscaledTime;
            if (_nextSendAt.TryGetValue(spriteName, out float until) && now < until)
                return false;

            // The window restarts only on an accepted call, e.g. calls at 0, 0.1 and 0.3 s: the
            // first and the third pass.
            _nextSendAt[spriteName] = now + DelaySeconds;
            return true;
        }

        internal void Reset() => _nextSendAt.Clear();
    }
}
