/*
 * Creates a new sprite set folder by mirroring a template set: the Head and Body subfolders are
 * recreated, .txt and .bat files are copied as they are, and each PNG becomes a fully transparent
 * image of the same pixel size. The template is the folder named by
 * CustomSpritesRoot.TemplateSetName, else st1. TryCreate checks and normalises the name, refuses
 * folders that already exist, and removes a partly created folder on failure, returning the
 * message through error.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>Creates CustomSprites/{name}/Head|Body from an existing set, with blank PNGs of matching size.</summary>
    internal sealed class SpriteSetCreator
    {
        private readonly ManualLogSource _log;

        internal SpriteSetCreator(ManualLogSource log)
        {
            _log = log;
        }

        internal bool TryCreate(string setName, out string error)
        {
            error = null;
            // The root is created first so the checks below work even before any set exists.
            CustomSpritesRoot.EnsureExists();

            // The name is checked as typed, before normalising.
            if (!CustomSpritesRoot.IsSafeSetName(setName))
            {
                error = "Invalid name (letters, numbers, _ - only).";
                return false;
            }

            // The normalised name is used for the folder and for every message from here on.
            setName = CustomSpritesRoot.NormalizeSetName(setName);

            string destRoot = Path.Combine(CustomSpritesRoot.Path, setName);
            // An existing folder is never merged into or overwritten.
            if (Directory.Exists(destRoot))
            {
                error = "Folder \"" + setName + "\" already exists.";
                return false;
            }

            string templateRoot = ResolveTemplateRoot();
            if (templateRoot == null)
            {
                error = "Template folder st2 or st1 not found in CustomSprites.";
                return false;
            }

            try
            {
                Directory.CreateDirectory(destRoot);
                CopyTemplateSubfolder(templateRoot, destRoot, "Head");
                CopyTemplateSubfolder(templateRoot, destRoot, "Body");
                _log.LogInfo("Created sprite set \"" + setName + "\" from template "
                    + Path.GetFileName(templateRoot));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _log.LogWarning("Create sprite set failed: " + ex);
                // Cleanup is best effort; its own errors are swallowed so the original error is
                // the one returned.
                try
                {
                    if (Directory.Exists(destRoot))
                        Directory.Delete(destRoot, true);
                }
                catch
                {
                }
                return false;
            }
        }

        private static string ResolveTemplateRoot()
        {
            // The configured template is preferred and st1 is the fallback; each must pass
            // IsValidSetFolder.
            string st2 = Path.Combine(CustomSpritesRoot.Path, CustomSpritesRoot.TemplateSetName);
            if (CustomSpritesRoot.IsValidSetFolder(st2))
                return st2;
            string st1 = Path.Combine(CustomSpritesRoot.Path, "st1");
            if (CustomSpritesRoot.IsValidSetFolder(st1))
                return st1;
            return null;
        }

        private void CopyTemplateSubfolder(string templateRoot, string destRoot, string subfolder)
        {
            string srcDir = Path.Combine(templateRoot, subfolder);
            // A template without this subfolder leaves it out of the new set as well.
            if (!Directory.Exists(srcDir))
                return;

            string dstDir = Path.Combine(destRoot, subfolder);
            Directory.CreateDirectory(dstDir);

            // Only top-level files are handled; other extensions and subdirectories are skipped.
            foreach (string file in Directory.GetFiles(srcDir))
            {
                string name = Path.GetFileName(file);
                string ext = Path.GetExtension(name).ToLowerInvariant();
                string dest = Path.Combine(dstDir, name);

                // The extension is lowercased first, so "README.TXT" is copied too.
                if (ext == ".txt" || ext == ".bat")
                {
                    File.Copy(file, dest, true);
                    continue;
                }

                if (ext == ".png")
                    WriteEmptyPngMatchingSize(file, dest);
            }
        }

        private void WriteEmptyPngMatchingSize(string templatePng, string destPng)
        {
            byte[] bytes = File.ReadAllBytes(templatePng);
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // A PNG that cannot be decoded is copied as it is, so the new set keeps that
                // template image instead of a blank one.
                if (!tex.LoadImage(bytes))
                {
                    _log.LogWarning("Could not read template PNG: " + templatePng);
                    File.Copy(templatePng, destPng, true);
                    return;
                }

                int w = tex.width;
                int h = tex.height;
                Texture2D empty = new Texture2D(w, h, TextureFormat.RGBA32, false);
                empty.filterMode = FilterMode.Point;
                // A new Color32 array is all zeros, i.e. RGBA (0,0,0,0); a 16x16 template gives
                // 256 transparent pixels, which PngSpriteAnalyzer reports as empty.
                Color32[] clear = new Color32[w * h];
                empty.SetPixels32(clear);
                empty.Apply();
                byte[] png = empty.EncodeToPNG();
                UnityEngine.Object.Destroy(empty);
                File.WriteAllBytes(destPng, png);
            }
            finally
            {
                // The decode texture is destroyed on every path, including the copy fallback;
                // exceptions still reach TryCreate's cleanup.
                UnityEngine.Object.Destroy(tex);
            }
        }
    }
}
