/*
 * Loads replacement sprites from the PNGs in each set's Body and Head folders and swaps them onto
 * limbs, tails and facial expressions by matching sprite names. Each set is built once into a
 * per-set cache, and the active set is copied into _loadedSprites, which every replacement reads.
 * Harmony postfixes on Limb, FacialExpression and TailScript apply sprites as those objects start,
 * while scene loads and set switches reapply them to every existing object. In an active
 * multiplayer session the postfixes do nothing and reapplication goes to Mp.ApplyLocalSkin. Editor
 * previews and saves replace single entries in _loadedSprites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CasualtiesUnknown.PlayerCustomizer
{
    internal sealed class SpriteService
    {
        /// <summary>
        /// Set by Initialize and cleared by Dispose; the static Harmony patches reach the service
        /// through it, so they do nothing before Initialize.
        /// </summary>
        private static SpriteService _instance;

        /// <summary>
        /// Null means single-player behaviour; every use is guarded by a null check or by
        /// IsMultiplayerSession.
        /// </summary>
        internal static IMpSkinHooks Mp;

        internal string CurrentCharacter
        {
            get { return _currentCharacter; }
        }

        /// <summary>
        /// Returns the live dictionary, which set switches and editor pushes change in place.
        /// </summary>
        internal IReadOnlyDictionary<string, Sprite> LoadedSprites
        {
            get { return _loadedSprites; }
        }

        internal bool SetExists(string setName)
        {
            return CharacterFolderExists(setName);
        }

        private bool IsMultiplayerSession
        {
            get { return Mp != null && Mp.IsActive; }
        }

        /// <summary>
        /// A null or empty name, or the current set, returns the live sprites, including unsaved
        /// previews; any other set comes from the cache and is loaded from disk on its first
        /// request.
        /// </summary>
        internal IReadOnlyDictionary<string, Sprite> GetSpritesForSet(string setName)
        {
            if (string.IsNullOrEmpty(setName))
                return _loadedSprites;
            if (string.Equals(setName, _currentCharacter, StringComparison.OrdinalIgnoreCase))
                return _loadedSprites;
            return BuildSetSprites(setName);
        }

        /// <summary>
        /// Maps sprite name to replacement with the default case-sensitive comparer, unlike the
        /// cache dictionaries, so a renderer's sprite name must match the file name's case.
        /// </summary>
        private readonly Dictionary<string, Sprite> _loadedSprites =
            new Dictionary<string, Sprite>();

        /// <summary>
        /// Keyed case-insensitively by set name; SaveEditorTexture is the only place that removes
        /// an entry, so a loaded set keeps its sprites until a save into that set.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Sprite>> _setCache =
            new Dictionary<string, Dictionary<string, Sprite>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts as st1; Initialize replaces it with the first listed set when st1 has neither a
        /// Body nor a Head folder.
        /// </summary>
        private string _currentCharacter = "st1";
        private readonly ManualLogSource _log;

        internal SpriteService(ManualLogSource log)
        {
            _log = log;
        }

        internal void Initialize()
        {
            _instance = this;
            CustomSpritesRoot.EnsureExists();

            if (CharacterFolderExists("st1"))
            {
                LoadCharacterSprites("st1");
            }
            else
            {
                string available = FindFirstAvailableCharacter();
                if (available != null)
                {
                    _currentCharacter = available;
                    LoadCharacterSprites(available);
                }
                else
                {
                    // With no set found, _loadedSprites stays empty and each later apply leaves
                    // every sprite as it is.
                    _log.LogWarning("CustomSprites/st* не найдены — замена спрайтов неактивна.");
                }
            }

            // Subscribed after the first load so each new scene reapplies the current set.
            SceneManager.sceneLoaded += OnSceneLoaded;
            _log.LogInfo("Sprite Replacer: текущий набор " + _currentCharacter);
        }

        internal void Dispose()
        {
            try
            {
                // The unsubscribe is wrapped so Dispose does not throw here.
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }
            catch
            {
            }

            // The static is cleared only while it still points at this instance, so disposing an
            // old service leaves a newer one attached.
            if (_instance == this)
                _instance = null;
        }

        internal bool TrySwitchByNumpad(int numpadDigit)
        {
            // Digits 1 to 9 map to sets st1 to st9, e.g. 3 gives "st3"; other values return false.
            if (numpadDigit < 1 || numpadDigit > 9)
                return false;
            string target = "st" + numpadDigit;
            return TrySwitchCharacter(target);
        }

        internal bool TrySwitchCharacter(string target, bool silent = false)
        {
            if (!CharacterFolderExists(target))
            {
                if (!silent)
                    _log.LogWarning("Папка для " + target + " не найдена.");
                return false;
            }

            // Switching to the current set succeeds without reloading; this comparison is
            // case-sensitive, unlike the cache.
            if (_currentCharacter == target)
                return true;

            _currentCharacter = target;
            // Replacements keep their file names, so renderers already showing an earlier set's
            // sprite still match by name; the sprites must load before the apply, and the hook
            // hears of the new set last.
            LoadCharacterSprites(target);
            ApplyCurrentSkin();
            if (Mp != null)
                Mp.OnLocalSetChanged(target);
            if (!silent)
                _log.LogInfo("Переключено на " + target);
            return true;
        }

        internal static bool CharacterFolderExists(string character)
        {
            string root = Path.Combine(Paths.PluginPath, "CustomSprites", character);
            // A set qualifies if either subfolder exists, even when it holds no PNGs.
            return Directory.Exists(Path.Combine(root, "Body"))
                || Directory.Exists(Path.Combine(root, "Head"));
        }

        private static string FindFirstAvailableCharacter()
        {
            // Order and filtering come from CustomSpritesRoot.ListCharacterSets; returns null when
            // it lists none.
            List<string> sets = CustomSpritesRoot.ListCharacterSets();
            if (sets.Count > 0)
                return sets[0];
            return null;
        }

        private void LoadCharacterSprites(string character)
        {
            // Cleared and refilled in place, so holders of LoadedSprites see the new set.
            _loadedSprites.Clear();
            // Entries are copied, so edits to _loadedSprites leave the cached dictionary alone,
            // but the sprite objects themselves are shared with it, which IsCached relies on.
            foreach (KeyValuePair<string, Sprite> kv in BuildSetSprites(character))
                _loadedSprites[kv.Key] = kv.Value;

            _log.LogInfo(string.Format("Загружено {0} спрайтов для {1}",
                _loadedSprites.Count, character));
        }

        private Dictionary<string, Sprite> BuildSetSprites(string character)
        {
            Dictionary<string, Sprite> cached;
            if (_setCache.TryGetValue(character, out cached))
                return cached;

            // Head loads after Body, so a PNG name present in both folders resolves to the Head
            // file.
            Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>(
                StringComparer.OrdinalIgnoreCase);
            LoadSpritesFromFolder(character, "Body", sprites);
            LoadSpritesFromFolder(character, "Head", sprites);
            _setCache[character] = sprites;
            return sprites;
        }

        private static void LoadSpritesFromFolder(
            string character,
            string subfolder,
            Dictionary<string, Sprite> target)
        {
            string folder = Path.Combine(Paths.PluginPath, "CustomSprites", character, subfolder);
            if (!Directory.Exists(folder))
                return;

            // Only .png files at the top level of the folder are read; each file name without its
            // extension becomes the lookup key.
            string[] files = Directory.GetFiles(folder, "*.png");

            foreach (string filePath in files)
            {
                string spriteName = Path.GetFileNameWithoutExtension(filePath);
                byte[] bytes = File.ReadAllBytes(filePath);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Point filtering samples texels without blending neighbouring pixels.
                tex.filterMode = FilterMode.Point;
                tex.LoadImage(bytes);

                // The pivot is the centre and there are 8 pixels per unit, so a 16x24 PNG spans
                // 2x3 world units.
                Sprite sprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    8f);
                // Later lookups compare against this name, which is how an already replaced sprite
                // is matched again.
                sprite.name = spriteName;
                target[spriteName] = sprite;
            }
        }

        [HarmonyPatch(typeof(Limb), "Awake")]
        private static class LimbPatch
        {
            /// <summary>
            /// Returns early in an active session, leaving spawned objects to the multiplayer side;
            /// a null _instance means the service is not initialised.
            /// </summary>
            private static void Postfix(Limb __instance)
            {
                if (SpriteService.Mp != null && SpriteService.Mp.IsActive)
                    return;
                SpriteService._instance?.ApplyToLimb(__instance);
            }
        }

        [HarmonyPatch(typeof(FacialExpression), "Start")]
        private static class FacePatch
        {
            private static void Postfix(FacialExpression __instance)
            {
                if (SpriteService.Mp != null && SpriteService.Mp.IsActive)
                    return;
                SpriteService._instance?.ApplyToFace(__instance);
            }
        }

        [HarmonyPatch(typeof(TailScript), "Start")]
        private static class TailPatch
        {
            private static void Postfix(TailScript __instance)
            {
                if (SpriteService.Mp != null && SpriteService.Mp.IsActive)
                    return;
                SpriteService._instance?.ApplyToTail(__instance);
            }
        }

        private void ApplyCurrentSkin()
        {
            // In a session the hook receives the set name and the live map and applies them
            // itself.
            if (IsMultiplayerSession)
            {
                Mp.ApplyLocalSkin(_currentCharacter, _loadedSprites);
                return;
            }

            // Tails are handled inside ApplyToAllLimbs.
            ApplyToAllLimbs();
            ApplyToAllFacialExpressions();
        }

        private void ApplyToAllLimbs()
        {
            // FindObjectsOfType skips inactive objects by default.
            foreach (Limb limb in UnityEngine.Object.FindObjectsOfType<Limb>())
                ApplyToLimb(limb);

            foreach (TailScript tail in UnityEngine.Object.FindObjectsOfType<TailScript>())
                ApplyToTail(tail);
        }

        private void ApplyToLimb(Limb limb)
        {
            if (limb == null)
                return;

            // In a session only the local player's limbs are changed.
            if (IsMultiplayerSession && !Mp.IsLocalLimb(limb))
                return;

            SpriteRenderer sr = limb.GetComponent<SpriteRenderer>();
            // Only the renderer's current sprite is swapped, by name; a name with no match keeps
            // the original sprite.
            if (sr != null && sr.sprite != null
                && _loadedSprites.TryGetValue(sr.sprite.name, out Sprite replacement))
            {
                sr.sprite = replacement;
            }
        }

        private void ApplyToTail(TailScript tail)
        {
            if (tail == null)
                return;

            if (IsMultiplayerSession
                && !Mp.IsLocalBody(tail.GetComponentInParent<Body>()))
            {
                return;
            }

            SpriteRenderer sr = tail.GetComponent<SpriteRenderer>();
            if (sr != null && sr.sprite != null
                && _loadedSprites.TryGetValue(sr.sprite.name, out Sprite replacement))
            {
                sr.sprite = replacement;
            }
        }

        private void ApplyToAllFacialExpressions()
        {
            foreach (FacialExpression face in UnityEngine.Object.FindObjectsOfType<FacialExpression>())
                ApplyToFace(face);
        }

        private void ApplyToFace(FacialExpression face)
        {
            if (face == null)
                return;

            if (IsMultiplayerSession
                && !Mp.IsLocalBody(face.GetComponentInParent<Body>()))
            {
                return;
            }

            // The sprite references stored on the component are swapped rather than a renderer's;
            // GetReplacement leaves any without a match unchanged.
            face.defaultHead = GetReplacement(face.defaultHead);
            face.defaultHeadMouth = GetReplacement(face.defaultHeadMouth);
            face.defaultHeadMouthHalf = GetReplacement(face.defaultHeadMouthHalf);
            face.eyesGone = GetReplacement(face.eyesGone);
            face.eyesGoneHealed = GetReplacement(face.eyesGoneHealed);

            for (int i = 0; i < face.disfiguredHead.Length; i++)
                face.disfiguredHead[i] = GetReplacement(face.disfiguredHead[i]);

            for (int i = 0; i < face.disfiguredHeadHeal.Length; i++)
                face.disfiguredHeadHeal[i] = GetReplacement(face.disfiguredHeadHeal[i]);

            // Each Eye is read, changed and stored back at the same index, which also covers Eye
            // being a value type.
            for (int i = 0; i < face.eyeList.Count; i++)
            {
                Eye eye = face.eyeList[i];
                eye.front = GetReplacement(eye.front);
                eye.back = GetReplacement(eye.back);
                face.eyeList[i] = eye;
            }
        }

        /// <summary>
        /// Null or unmatched sprites pass through unchanged.
        /// </summary>
        private Sprite GetReplacement(Sprite original)
        {
            if (original != null
                && _loadedSprites.TryGetValue(original.name, out Sprite replacement))
            {
                return replacement;
            }
            return original;
        }

        internal void PushLivePreview(string character, string fileName, Texture2D source)
        {
            // Previews for any set but the current one are ignored, and this comparison is
            // case-sensitive.
            if (source == null || character != _currentCharacter)
                return;

            string spriteName = Path.GetFileNameWithoutExtension(fileName);
            Sprite existing;
            // With no sprite yet, a lost texture, a sprite still shared with the set cache, or a
            // changed size, a fresh sprite is built. A same-size edit below copies pixels into the
            // existing texture, so renderers already using it update without a reassign.
            if (!_loadedSprites.TryGetValue(spriteName, out existing) || existing?.texture == null
                || IsCached(existing))
            {
                RegisterSpriteFromTexture(spriteName, source);
                ApplyCurrentSkin();
                if (Mp != null)
                    Mp.OnLivePreview(character, spriteName, source.EncodeToPNG());
                return;
            }

            Texture2D tex = existing.texture;
            if (tex.width != source.width || tex.height != source.height)
            {
                RegisterSpriteFromTexture(spriteName, source);
                ApplyCurrentSkin();
                if (Mp != null)
                    Mp.OnLivePreview(character, spriteName, source.EncodeToPNG());
                return;
            }

            // The sizes match here, e.g. both 32x32, so 1024 pixels are copied; Apply uploads
            // them, so renderers that use this texture show the change.
            tex.SetPixels32(source.GetPixels32());
            tex.Apply();
            ApplyCurrentSkin();
            if (Mp != null)
                Mp.OnLivePreview(character, spriteName, tex.EncodeToPNG());
        }

        internal void SaveEditorTexture(
            string character,
            string subfolder,
            string fileName,
            Texture2D source)
        {
            if (source == null)
                return;

            // File.WriteAllBytes creates no directories, so a missing subfolder ends in the catch
            // below.
            string destPath = Path.Combine(
                CustomSpritesRoot.Path,
                character,
                subfolder,
                fileName);

            try
            {
                File.WriteAllBytes(destPath, source.EncodeToPNG());
                // Dropping the set's cache makes the next BuildSetSprites reread the folder from
                // disk, and IsCached no longer matches its old sprites, so
                // RegisterSpriteFromTexture destroys the replaced one.
                _setCache.Remove(character);

                // Saves to any other set only write the file; that set's sprites are reloaded on
                // its next request.
                if (character == _currentCharacter)
                {
                    string spriteName = Path.GetFileNameWithoutExtension(fileName);
                    RegisterSpriteFromTexture(spriteName, source);
                    ApplyCurrentSkin();
                    if (Mp != null)
                        Mp.OnSpriteSaved(character);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown.
                _log.LogWarning("Не удалось сохранить " + fileName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys the previous sprite unless the set cache still holds it, and its texture unless
        /// that texture is the source. The new sprite uses a private copy, so later changes to
        /// source show only when pushed again.
        /// </summary>
        private void RegisterSpriteFromTexture(string spriteName, Texture2D source)
        {
            Sprite oldSprite;
            if (_loadedSprites.TryGetValue(spriteName, out oldSprite) && oldSprite != null
                && !IsCached(oldSprite))
            {
                if (oldSprite.texture != null && oldSprite.texture != source)
                    UnityEngine.Object.Destroy(oldSprite.texture);
                UnityEngine.Object.Destroy(oldSprite);
            }

            Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            copy.filterMode = FilterMode.Point;
            // Clamp stops sampling at one edge from wrapping around to the opposite edge.
            copy.wrapMode = TextureWrapMode.Clamp;
            copy.SetPixels32(source.GetPixels32());
            copy.Apply();

            Sprite sprite = Sprite.Create(
                copy,
                new Rect(0f, 0f, copy.width, copy.height),
                new Vector2(0.5f, 0.5f),
                8f);
            sprite.name = spriteName;
            _loadedSprites[spriteName] = sprite;
        }

        /// <summary>
        /// Checks identity against the current set's cached dictionary in time linear to its size;
        /// a sprite found there is shared and must not be destroyed.
        /// </summary>
        private bool IsCached(Sprite sprite)
        {
            Dictionary<string, Sprite> cached;
            return _setCache.TryGetValue(_currentCharacter, out cached) && cached.ContainsValue(sprite);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Each scene load reapplies the current set to whatever objects exist after the load.
            ApplyCurrentSkin();
        }
    }
}
