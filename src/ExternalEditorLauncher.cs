/*
 * Opens one PNG from a sprite set with the program the operating system associates with the file,
 * and reports failure through the out message instead of throwing.
 */
using System;
using System.IO;

namespace CasualtiesUnknown.PlayerCustomizer
{
    internal static class ExternalEditorLauncher
    {
        internal static bool TryOpenPng(string setName, string subfolder, string fileName, out string error)
        {
            error = null;
            string path = System.IO.Path.Combine(CustomSpritesRoot.Path, setName, subfolder, fileName);
            if (!File.Exists(path))
            {
                error = "PNG file not found.";
                return false;
            }

            try
            {
                // UseShellExecute lets the shell choose the associated program for the .png path;
                // any exception from the launch becomes the error text.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
