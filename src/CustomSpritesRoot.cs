/*
 * Locates and queries the sprite-set folders under the plugin directory's CustomSprites folder.
 * The root path is rebuilt from BepInEx.Paths.PluginPath on each access. ListCharacterSets creates
 * the root if it is missing and returns the names of the subfolders that qualify as sets.
 * ListSubfolderFiles returns the file names inside one set's subfolder. IsSafeSetName and
 * NormalizeSetName check and trim a typed set name before it is combined into a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>
    /// Root folder for all sprite-set folders:
    /// BepInEx/plugins/CustomSprites/&lt;SetName&gt;/&lt;Subfolder&gt;/&lt;Sprite&gt;.png
    /// </summary>
    internal static class CustomSpritesRoot
    {
        internal const string TemplateSetName = "st2";

        internal static string Path => System.IO.Path.Combine(BepInEx.Paths.PluginPath, "CustomSprites");

        internal static void EnsureExists()
        {
            if (!Directory.Exists(Path))
                Directory.CreateDirectory(Path);
        }

        internal static bool IsValidSetFolder(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                return false;
            // A folder counts as a set if it has a Head or a Body subfolder; either one is enough,
            // so a set with only Head sprites is still listed.
            return Directory.Exists(System.IO.Path.Combine(folderPath, "Head"))
                || Directory.Exists(System.IO.Path.Combine(folderPath, "Body"));
        }

        internal static List<string> ListCharacterSets()
        {
            EnsureExists();
            var sets = new List<string>();
            foreach (var dir in Directory.GetDirectories(Path))
            {
                string name = System.IO.Path.GetFileName(dir);
                if (IsValidSetFolder(dir))
                    sets.Add(name);
            }

            // An ordinal, case-insensitive sort gives an order that does not depend on culture or
            // on directory enumeration order, e.g. "b", "A", "c" becomes A, b, c.
            sets.Sort(StringComparer.OrdinalIgnoreCase);
            return sets;
        }

        internal static List<string> ListSubfolderFiles(string setName, string subfolder)
        {
            string folder = System.IO.Path.Combine(Path, setName, subfolder);
            // A missing set or subfolder yields an empty list rather than an exception.
            if (!Directory.Exists(folder))
                return new List<string>();

            return Directory.GetFiles(folder)
                .Select(System.IO.Path.GetFileName)
                .Where(n => n != null)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        internal static bool IsSafeSetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            name = name.Trim();
            // A trimmed "." or ".." would point at the root or its parent once combined into a
            // path, so both are rejected even though neither contains an invalid file-name
            // character.
            if (name == "." || name == "..")
                return false;
            // Any character in the platform's invalid file-name list rejects the name, which keeps
            // a name from naming a nested path.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                if (name.IndexOf(c) >= 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Trims the same way IsSafeSetName does before its checks, so a name it accepted
        /// normalizes to the form that was checked; a null name throws here.
        /// </summary>
        internal static string NormalizeSetName(string name) => name.Trim();
    }
}
