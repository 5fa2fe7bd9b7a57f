/*
 * Reports whether a sprite PNG in a set's subfolder has no visible pixel. Each result is cached by
 * full path together with the file's last-write time, so a rewritten file is decoded again.
 * Invalidate drops one entry so the next check re-reads it. Missing, unreadable or undecodable
 * files all count as empty.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>Detects fully transparent PNGs.</summary>
    internal static class PngSpriteAnalyzer
    {
        /// <summary>
        /// Keyed by full file path; an entry stays until Invalidate removes it or a newer write
        /// time replaces it.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Cache =
            new Dictionary<string, CacheEntry>();

        private sealed class CacheEntry
        {
            internal long WriteTicks;
            internal bool IsEmpty;
        }

        internal static bool IsEmptySprite(string setName, string subfolder, string fileName)
        {
            string path = Path.Combine(CustomSpritesRoot.Path, setName, subfolder, fileName);
            // A missing file counts as empty and is not cached.
            if (!File.Exists(path))
                return true;

            long ticks = File.GetLastWriteTimeUtc(path).Ticks;
            CacheEntry cached;
            // A hit is used only while the stored write time still matches; any save to the file
            // forces a fresh decode.
            if (Cache.TryGetValue(path, out cached) && cached.WriteTicks == ticks)
                return cached.IsEmpty;

            bool empty = ComputeIsEmpty(path);
            Cache[path] = new CacheEntry { WriteTicks = ticks, IsEmpty = empty };
            return empty;
        }

        internal static void Invalidate(string setName, string subfolder, string fileName)
        {
            string path = Path.Combine(CustomSpritesRoot.Path, setName, subfolder, fileName);
            Cache.Remove(path);
        }

        private static bool ComputeIsEmpty(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the 2x2 placeholder to the PNG's real size; a failed decode is
                // treated as empty.
                if (!tex.LoadImage(bytes))
                {
                    Object.Destroy(tex);
                    return true;
                }

                Color32[] pixels = tex.GetPixels32();
                Object.Destroy(tex);

                for (int i = 0; i < pixels.Length; i++)
                {
                    // Any alpha above zero makes the sprite non-empty; the colour of fully
                    // transparent pixels is ignored.
                    if (pixels[i].a > 0)
                        return false;
                }

                return true;
            }
            catch
            {
                // Read and decode errors also report empty.
                return true;
            }
        }
    }
}
