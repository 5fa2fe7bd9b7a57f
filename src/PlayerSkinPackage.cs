/*
 * Bundles a named sprite set both as a map from sprite name to Unity sprite and as zip bytes
 * holding one PNG per sprite, so a skin can be applied locally and also sent as raw bytes.
 * Packages can be built from a set folder on disk, from sprites already loaded, from received zip
 * bytes or from a single PNG. The folder path first zips the Body and Head PNGs and then decodes
 * that zip, so the sprites and bytes always describe the same files. Sprite maps are
 * case-insensitive, and the factories return null when there is nothing to pack or decode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer;

/// <summary>
/// All spritesheets from a CustomSprites/&lt;set&gt;/(Body|Head)/ folder.
/// </summary>
internal sealed class PlayerSkinPackage
{
    internal string SetName { get; private set; }
    internal IReadOnlyDictionary<string, Sprite> Sprites { get; private set; }
    internal byte[] ZipBytes { get; private set; }

    private PlayerSkinPackage(
        string setName,
        Dictionary<string, Sprite> sprites,
        byte[] zipBytes)
    {
        // A null set name is stored as an empty string.
        SetName = setName ?? string.Empty;
        Sprites = sprites;
        ZipBytes = zipBytes;
    }

    internal static PlayerSkinPackage FromSetFolder(string setName)
    {
        var zipBytes = PackFolder(setName);
        if (zipBytes == null || zipBytes.Length == 0)
            return null;
        return FromZipBytes(setName, zipBytes);
    }

    internal static PlayerSkinPackage FromLoadedSprites(
        string setName,
        IReadOnlyDictionary<string, Sprite> sprites)
    {
        if (sprites == null || sprites.Count == 0)
            return null;

        // Case-insensitive keys let lookups such as ApplySpritePatch's find a sprite regardless of
        // name casing.
        var map = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        using var zipStream = new MemoryStream();
        // leaveOpen is true so the memory stream survives the archive's disposal. The archive
        // writes its central directory when disposed, which is why ToArray is called only after
        // this block closes.
        using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
        {
            foreach (var kv in sprites)
            {
                // Sprites without a texture are left out of both the map and the zip.
                if (kv.Value?.texture == null)
                    continue;
                map[kv.Key] = kv.Value;
                var entry = archive.CreateEntry(kv.Key + ".png");
                using var entryStream = entry.Open();
                // The texture is re-encoded, so the zip holds the texture's current pixels rather
                // than the original file bytes.
                var bytes = kv.Value.texture.EncodeToPNG();
                entryStream.Write(bytes, 0, bytes.Length);
            }
        }

        return new PlayerSkinPackage(setName, map, zipStream.ToArray());
    }

    internal static PlayerSkinPackage FromZipBytes(string setName, byte[] zipBytes)
    {
        if (zipBytes == null || zipBytes.Length == 0)
            return null;

        var map = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        using (var stream = new MemoryStream(zipBytes))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                // Entries with an empty Name are directory entries, and those and non-PNG files
                // are skipped.
                if (string.IsNullOrEmpty(entry.Name) ||
                    !entry.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    continue;

                using var file = entry.Open();
                using var buffer = new MemoryStream();
                file.CopyTo(buffer);
                // Only the file name, without the folder, becomes the sprite name, so Body/Arm.png
                // and Head/Arm.png both map to Arm and the one read later wins.
                var name = Path.GetFileNameWithoutExtension(entry.Name);
                var sprite = CreateSprite(buffer.ToArray(), name);
                // PNGs that fail to decode are dropped without error.
                if (sprite != null)
                    map[sprite.name] = sprite;
            }
        }

        // A zip with no usable PNG yields null rather than an empty package.
        if (map.Count == 0)
            return null;
        return new PlayerSkinPackage(setName, map, zipBytes);
    }

    internal static PlayerSkinPackage FromSingleSprite(
        string setName,
        string spriteName,
        byte[] pngBytes)
    {
        if (pngBytes == null || pngBytes.Length == 0 || string.IsNullOrEmpty(spriteName))
            return null;

        // The sprite is stored under spriteName even if CreateSprite returns null, while the
        // original PNG bytes go into the zip unchanged.
        var sprite = CreateSprite(pngBytes, spriteName);
        var map = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase)
        {
            [spriteName] = sprite,
        };

        var zipStream = new MemoryStream();
        try
        {
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                var entry = archive.CreateEntry(spriteName + ".png");
                using var entryStream = entry.Open();
                entryStream.Write(pngBytes, 0, pngBytes.Length);
            }

            return new PlayerSkinPackage(setName, map, zipStream.ToArray());
        }
        finally
        {
            zipStream?.Dispose();
        }
    }

    private static byte[] PackFolder(string setName)
    {
        var root = Path.Combine(Paths.PluginPath, "CustomSprites", setName);
        if (!Directory.Exists(root))
            return null;

        var files = new List<string>();
        // Body files are listed before Head files. Because entries are flat by file name, a Head
        // PNG sharing a name with a Body PNG is decoded later by FromZipBytes and replaces it in
        // the map.
        foreach (var sub in new[] { "Body", "Head" })
        {
            var dir = Path.Combine(root, sub);
            if (Directory.Exists(dir))
                files.AddRange(Directory.GetFiles(dir, "*.png"));
        }

        if (files.Count == 0)
            return null;

        var zipStream = new MemoryStream();
        try
        {
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    var entry = archive.CreateEntry(Path.GetFileName(file));
                    using var entryStream = entry.Open();
                    using var fileStream = File.OpenRead(file);
                    fileStream.CopyTo(entryStream);
                }
            }

            // ToArray sits after the archive's using block so the zip is complete, and the stream
            // is disposed in finally even if a file read throws.
            return zipStream.ToArray();
        }
        finally
        {
            zipStream?.Dispose();
        }
    }

    private static Sprite CreateSprite(byte[] pngBytes, string spriteName)
    {
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        if (!tex.LoadImage(pngBytes))
        {
            UnityEngine.Object.Destroy(tex);
            return null;
        }

        var sprite = Sprite.Create(
            tex,
            new Rect(0, 0, tex.width, tex.height),
            new Vector2(0.5f, 0.5f),
            8f);
        sprite.name = spriteName;
        return sprite;
    }
}
