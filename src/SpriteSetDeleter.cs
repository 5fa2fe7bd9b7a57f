/*
 * Deletes a sprite set folder and everything in it after three checks, each reported through
 * error: the name passes IsSafeSetName, the normalised folder exists, and it counts as a valid set
 * folder.
 */
using System;
using System.IO;
using BepInEx.Logging;

namespace CasualtiesUnknown.PlayerCustomizer
{
    internal sealed class SpriteSetDeleter
    {
        private readonly ManualLogSource _log;

        internal SpriteSetDeleter(ManualLogSource log)
        {
            _log = log;
        }

        internal bool TryDelete(string setName, out string error)
        {
            error = null;
            if (!CustomSpritesRoot.IsSafeSetName(setName))
            {
                error = "Invalid folder name.";
                return false;
            }

            // The raw name is what gets validated; the normalised name builds the path and the
            // messages.
            setName = CustomSpritesRoot.NormalizeSetName(setName);
            string root = Path.Combine(CustomSpritesRoot.Path, setName);
            if (!Directory.Exists(root))
            {
                error = "Folder \"" + setName + "\" not found.";
                return false;
            }

            // A folder under CustomSprites that IsValidSetFolder rejects is never removed.
            if (!CustomSpritesRoot.IsValidSetFolder(root))
            {
                error = "\"" + setName + "\" is not a valid sprite set.";
                return false;
            }

            try
            {
                // The delete is recursive; on failure the exception message is returned, and part
                // of the folder may already be gone.
                Directory.Delete(root, true);
                _log.LogInfo("Deleted sprite set \"" + setName + "\".");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _log.LogWarning("Delete failed: " + ex);
                return false;
            }
        }
    }
}
