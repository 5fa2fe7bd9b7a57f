/*
 * Keeps a map from sprite-set name to Unity KeyCode, stored as a flat JSON object in
 * CustomSprites/hotkeys.json under the plugin path. The constructor loads the file, and SetKey and
 * ClearKey change the map and then rewrite the whole file. Reading uses a regex rather than a JSON
 * parser, so only quoted "name": "key" pairs are understood. GetKeyLabel falls back to a numpad
 * default for sets st1 to st9 that have no binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace CasualtiesUnknown.PlayerCustomizer
{
    /// <summary>Hotkeys per sprite set in CustomSprites/hotkeys.json.</summary>
    internal sealed class SpriteHotkeyStore
    {
        /// <summary>
        /// Matches each pair of quoted strings separated by a colon; neither string may contain a
        /// quote character.
        /// </summary>
        private static readonly Regex RxEntry = new Regex(
            @"""([^""]+)""\s*:\s*""([^""]+)""",
            RegexOptions.Compiled);

        /// <summary>
        /// Case-insensitive, so "ST1" and "st1" share one binding.
        /// </summary>
        private readonly Dictionary<string, KeyCode> _bySet =
            new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
        private readonly ManualLogSource _log;

        internal static string FilePath
        {
            get
            {
                return Path.Combine(BepInEx.Paths.PluginPath, "CustomSprites", "hotkeys.json");
            }
        }

        internal SpriteHotkeyStore(ManualLogSource log)
        {
            _log = log;
            Load();
        }

        internal void Load()
        {
            // Cleared first so a reload drops bindings that are gone from the file; a missing file
            // leaves no bindings.
            _bySet.Clear();
            try
            {
                if (!File.Exists(FilePath))
                    return;
                string content = File.ReadAllText(FilePath);
                foreach (Match m in RxEntry.Matches(content))
                {
                    string setName = m.Groups[1].Value;
                    string keyName = m.Groups[2].Value;
                    KeyCode key;
                    // Key names parse case-insensitively, so "keypad3" becomes Keypad3; unknown
                    // names and None are skipped, and a later pair for the same set overwrites an
                    // earlier one.
                    if (Enum.TryParse(keyName, true, out key) && key != KeyCode.None)
                        _bySet[setName] = key;
                }
            }
            catch (Exception ex)
            {
                // A failed load is only logged, and the map keeps whatever pairs were read before
                // the error.
                if (_log != null)
                    _log.LogWarning("hotkeys.json load failed: " + ex.Message);
            }
        }

        internal void Save()
        {
            try
            {
                CustomSpritesRoot.EnsureExists();
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, KeyCode> kv in _bySet)
                {
                    // Load and SetKey never store None, and this skip keeps it out of the file as
                    // well.
                    if (kv.Value == KeyCode.None)
                        continue;
                    // Keys are written as enum names, which Load parses back.
                    lines.Add(string.Format(
                        "  \"{0}\": \"{1}\"",
                        kv.Key,
                        kv.Value));
                }
                // The file is rewritten whole; an empty map gives "{\n\n}\n", which Load reads as
                // no bindings.
                File.WriteAllText(FilePath, "{\n" + string.Join(",\n", lines) + "\n}\n");
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogWarning("hotkeys.json save failed: " + ex.Message);
            }
        }

        internal bool TryGetKey(string setName, out KeyCode key)
        {
            key = KeyCode.None;
            if (string.IsNullOrEmpty(setName))
                return false;
            // An unbound set leaves key as None and returns false.
            return _bySet.TryGetValue(setName, out key) && key != KeyCode.None;
        }

        internal string GetKeyLabel(string setName)
        {
            KeyCode key;
            if (TryGetKey(setName, out key))
                return FormatKey(key);
            // The default only affects the label; TryGetKey still returns false for an unbound st1
            // to st9.
            if (TryGetDefaultNumpadKey(setName, out key))
                return FormatKey(key) + " (default)";
            return "None";
        }

        internal void SetKey(string setName, KeyCode key)
        {
            if (string.IsNullOrEmpty(setName))
                return;
            // Passing None is the same as clearing the binding.
            if (key == KeyCode.None)
                _bySet.Remove(setName);
            else
                _bySet[setName] = key;
            // Every change is saved at once.
            Save();
        }

        internal void ClearKey(string setName)
        {
            _bySet.Remove(setName);
            Save();
        }

        internal IEnumerable<KeyValuePair<string, KeyCode>> AllBindings
        {
            // Returns the live dictionary, so calling SetKey or ClearKey while iterating it throws
            // InvalidOperationException.
            get { return _bySet; }
        }

        internal string FindSetForKey(KeyCode key)
        {
            if (key == KeyCode.None)
                return null;
            // If several sets share a key, the first in dictionary order wins; default numpad keys
            // are not searched.
            foreach (KeyValuePair<string, KeyCode> kv in _bySet)
            {
                if (kv.Value == key)
                    return kv.Key;
            }
            return null;
        }

        /// <summary>NumPad1–NumPad9 for st1–st9 when no custom binding.</summary>
        internal static bool TryGetDefaultNumpadKey(string setName, out KeyCode key)
        {
            key = KeyCode.None;
            int n;
            // The name must be exactly "st" plus one digit from 1 to 9, so "st10", "st0" and "ST1"
            // get no default.
            if (setName != null && setName.Length == 3 && setName.StartsWith("st")
                && int.TryParse(setName.Substring(2), out n) && n >= 1 && n <= 9)
            {
                // Keypad KeyCodes are consecutive, so "st4" gives Keypad1 + 3 = Keypad4.
                key = KeyCode.Keypad1 + (n - 1);
                return true;
            }
            return false;
        }

        internal static string FormatKey(KeyCode key)
        {
            // Keypad digits show as "NumPad n", e.g. Keypad7 gives "NumPad 7"; other keys use
            // their enum name.
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
                return "NumPad " + (key - KeyCode.Keypad0);
            return key.ToString();
        }
    }
}
