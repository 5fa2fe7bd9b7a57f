/*
 * Drives the in-game PNG editor through TestGame's scripted input. Helpers turn canvas columns and
 * rows into screen clicks by locating the drawn image, and they clear and refill text fields.
 * Pixels are read back either from the live sprite on the player or from the saved file, decoded
 * with StbImageSharp. Most tests open the editor on st1's 10x10 experimentHead and check the
 * painting tools, undo and redo limits, the colour panel, view controls, the unsaved-changes
 * prompt and the external opener.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace CasualtiesUnknown.PlayerCustomizer.Tests
{
    /// <summary>Job 10: the PNG editor on st1's 10x10 experimentHead, opened from the main window.</summary>
    public class PngEditorTests
    {
        /// <summary>
        /// Opaque black, the colour the editor's colour field starts with and paints by default in
        /// these tests.
        /// </summary>
        private const string Black = "#000000FF";

        /// <summary>
        /// F4 opens the main window and clicking the file's row opens the editor; the caller
        /// disposes the returned game.
        /// </summary>
        private static TestGame OpenEditor()
        {
            var game = new TestGame();
            game.Run("key F4", "frame");
            game.Click("experimentHead.png");
            return game;
        }

        /// <summary>The screen point of a canvas pixel, column from the left and row from the top.</summary>
        private static string At(TestGame game, int column, int row, int size = 10)
        {
            // Finds the canvas by its size label among drawn textures; cell is the on-screen width
            // of one pixel. For a canvas at x 100 that is 200 wide, cell is 20 and column 5 maps
            // to 100 + 5.5 × 20 = 210, the cell's centre, so truncating to int stays inside the
            // cell.
            Rect image = game.Where($"{size}x{size}", "DrawTexture");
            float cell = image.width / size;
            return $"{(int)(image.x + (column + 0.5f) * cell)} {(int)(image.y + (row + 0.5f) * cell)}";
        }

        /// <summary>
        /// The frame after the click lets the editor apply the stroke before anything is checked.
        /// </summary>
        private static void Paint(TestGame game, int column, int row) => game.Run($"click {At(game, column, row)}", "frame");

        /// <summary>Clears the index-th text field showing that text and types into it.</summary>
        private static void Type(TestGame game, string field, string text, int index = 0)
        {
            // Matches the field by the text it shows now, so callers pass the current text. index
            // picks among equal texts, for example two fields both showing 100.
            Rect r = GUI.LastDrawn.Where(d => d.Kind == "TextField" && d.Text == field).ElementAt(index).ScreenRect;
            game.Run($"click {(int)r.center.x} {(int)r.center.y}", "frame");
            // One Backspace per character of the current text empties the field before the new
            // text is typed.
            game.Run(Enumerable.Repeat("key Backspace", field.Length).ToArray());
            game.Run("frame", "type " + text, "frame");
        }

        /// <summary>The saved file's pixel, decoded by the PNG library itself, rows top first.</summary>
        private static string FilePixel(TestGame game, int column, int row)
        {
            // Reads the saved st1 Head file, not the live sprite, so the value here changes only
            // after Save.
            byte[] png = File.ReadAllBytes(Path.Combine(game.CustomSprites, "st1", "Head", "experimentHead.png"));
            var image = StbImageSharp.ImageResult.FromMemory(png, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            // RGBA data holds four bytes per pixel, row by row from the top; pixel (5, 4) of a
            // 10-wide image starts at (4 × 10 + 5) × 4 = 180.
            int i = (row * image.Width + column) * 4;
            return new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]).ToString();
        }

        /// <summary>
        /// Centre colour of the live experimentHead sprite on the player, which changes as soon as
        /// a stroke is painted.
        /// </summary>
        private static string Centre(TestGame game) => game.Colour("experimentHead");

        [Fact]
        public void EditsShowLiveUndoRedoAndSaveTopRowFirst()
        {
            using var game = OpenEditor();
            // Column 5, row 4 from the top is pixel (5, 5) counted from the bottom, the centre
            // pixel of a 10x10 texture, so the live sprite shows the stroke at once.
            Paint(game, 5, 4);
            Assert.Equal(Black, Centre(game));

            game.Click("Undo");
            Assert.Equal(TestGame.St1, Centre(game));
            game.Click("Redo");
            Assert.Equal(Black, Centre(game));

            Paint(game, 0, 0);
            game.Click("Save");
            Assert.True(game.Shows("Saved.", "Label"));
            // Pixel (0, 0) is the top-left corner and (0, 9) the bottom-left, so this checks that
            // the file is stored top row first and not flipped.
            Assert.Equal(Black, FilePixel(game, 0, 0));
            Assert.Equal(TestGame.St1, FilePixel(game, 0, 9));
            Assert.Equal(Black, FilePixel(game, 5, 4));
        }

        [Fact]
        public void UndoKeepsFortyStepsAndANewEditClearsRedo()
        {
            using var game = OpenEditor();
            // 41 strokes in row-major order cover rows 0 to 3 entirely plus (0, 4), the last one.
            for (int i = 0; i < 41; i++)
                Paint(game, i % 10, i / 10);
            // With forty steps kept, the forty-first Undo has nothing left to undo, so the first
            // stroke at (0, 0) survives while (1, 0) is restored.
            for (int i = 0; i < 41; i++)
                game.Click("Undo");
            game.Click("Save");
            Assert.Equal(Black, FilePixel(game, 0, 0));
            Assert.Equal(TestGame.St1, FilePixel(game, 1, 0));

            // Redo reapplies the stroke at (1, 0); the new stroke at (9, 9) then clears the redo
            // history, so the second Redo does nothing and (2, 0) keeps its original colour.
            game.Click("Redo");
            Paint(game, 9, 9);
            game.Click("Redo");
            game.Click("Save");
            Assert.Equal(TestGame.St1, FilePixel(game, 2, 0));
        }

        [Fact]
        public void SavingAnEmptyPngDropsItsEmptyMark()
        {
            // The setup callback puts a fully transparent 4x4 PNG in place of the eye sprite
            // before the game starts, so the list shows it with the [empty] mark.
            using var game = new TestGame(g => File.Copy(Path.Combine(TestGame.RepoRoot, "tests", "data", "clear4x4.png"),
                Path.Combine(g.CustomSprites, "st1", "Head", "experimentEyeOpen.png"), true));
            game.Run("key F4", "frame");
            game.Click("[empty] experimentEyeOpen.png");
            // The size argument 4 lets At find the 4x4 texture instead of the default 10x10.
            game.Run($"click {At(game, 2, 1, 4)}", "frame");
            game.Click("Save");
            game.Run("key Escape", "frame");

            // Once a visible pixel is saved, the row is listed under its plain name; the painted
            // pixel (2, 1) from the top is (2, 2) from the bottom, the centre of a 4x4 texture.
            Assert.True(game.Shows("experimentEyeOpen.png"));
            Assert.Equal(Black, game.Colour("face.eyeList[0].front"));
        }

        [Fact]
        public void ClosingWithUnsavedEditsAsksAndDontSaveRestoresThePlayer()
        {
            using var game = OpenEditor();
            Paint(game, 5, 4);
            // Escape with unsaved edits raises the prompt instead of closing; Cancel dismisses it
            // and keeps the editor and the edits.
            game.Run("key Escape", "frame");
            Assert.True(game.Shows("Unsaved changes", "Label"));
            game.Click("Cancel");
            Assert.False(game.Shows("Unsaved changes", "Label"));

            // In the Full view the first Escape leaves the editor open, and the next two Escapes
            // are checked not to raise the prompt.
            game.Click("Full");
            game.Run("key Escape", "frame");
            Assert.True(game.Shows("Brush"));
            game.Run("key Escape", "frame", "key Escape", "frame");
            Assert.False(game.Shows("Unsaved changes", "Label"));
            game.Run("key Escape", "frame");
            // Don't Save discards the stroke: the editor closes back to the Edit Sprite window,
            // and both the live sprite and the file keep st1's colour.
            game.Click("Don't Save");

            Assert.False(game.Shows("Brush"));
            Assert.True(game.Shows("Edit Sprite", "Label"));
            Assert.Equal(TestGame.St1, Centre(game));
            Assert.Equal(TestGame.St1, FilePixel(game, 5, 4));

            // Reopened, the editor prompts again on Escape, and Save there writes the stroke and
            // closes it.
            game.Click("experimentHead.png");
            Paint(game, 5, 4);
            game.Run("key Escape", "frame");
            game.Click("Save");
            Assert.False(game.Shows("Brush"));
            Assert.Equal(Black, FilePixel(game, 5, 4));
        }

        [Fact]
        public void PreviewOfAFileResizedOutsideLeavesTheSetWholeAcrossSwitches()
        {
            using var game = new TestGame();
            // The 8x12 torso file is copied over the head, so the editor opens an image of a
            // different size from the head sprite that was loaded.
            File.Copy(Path.Combine(game.CustomSprites, "st1", "Body", "experimentUpTorso.png"),
                Path.Combine(game.CustomSprites, "st1", "Head", "experimentHead.png"), true);
            game.Run("key F4", "frame");
            game.Click("experimentHead.png");
            Rect image = game.Where("8x12", "DrawTexture");
            game.Run($"click {(int)image.center.x} {(int)image.center.y}", "frame", "key Escape", "frame");
            game.Click("Don't Save");
            // The edit is discarded, the window closed, and the set switched to 2 and back to 1;
            // the head's centre must still read st1's colour.
            game.Run("key Escape", "frame", "frame", "key Keypad2", "frame", "key Keypad1", "frame");

            Assert.Equal(TestGame.St1, Centre(game));
        }

        [Fact]
        public void ToolsPaintTheirShapes()
        {
            using var game = OpenEditor();
            // Brush size goes from 1 to 3, so a stroke at (0, 0) covers (1, 1) but not (2, 2).
            Type(game, "1", "3");
            Paint(game, 0, 0);
            Assert.Equal(Black, FilePixelAfterSave(game, 1, 1));
            Assert.Equal(TestGame.St1, FilePixel(game, 2, 2));

            game.Click("Eraser");
            Paint(game, 9, 9);
            // The eraser writes fully transparent pixels.
            Assert.Equal("#00000000", FilePixelAfterSave(game, 8, 8));
            Assert.Equal(TestGame.St1, FilePixel(game, 7, 7));

            // Size returns to 1. A single click with the line tool sets no pixel; after
            // reselecting it, two clicks draw from (0, 5) to (4, 5) and stop there.
            Type(game, "3", "1");
            game.Click("Line");
            Paint(game, 0, 5);
            Assert.Equal(TestGame.St1, FilePixelAfterSave(game, 0, 5));
            game.Click("Brush");
            game.Click("Line");
            Paint(game, 0, 5);
            Paint(game, 4, 5);
            Assert.Equal(Black, FilePixelAfterSave(game, 4, 5));
            Assert.Equal(TestGame.St1, FilePixel(game, 5, 5));

            game.Click("Rect Outline");
            // An outline from (5, 6) to (7, 8) paints its corner but leaves the inner pixel (6,
            // 7).
            game.Run($"down {At(game, 5, 6)}", $"move {At(game, 7, 8)}", $"up {At(game, 7, 8)}", "frame");
            Assert.Equal(Black, FilePixelAfterSave(game, 7, 8));
            Assert.Equal(TestGame.St1, FilePixel(game, 6, 7));

            game.Click("Rect Fill");
            game.Run($"down {At(game, 2, 7)}", $"move {At(game, 3, 8)}", $"up {At(game, 3, 8)}", "frame");
            Assert.Equal(Black, FilePixelAfterSave(game, 3, 8));

            // The short form fff paints white. A fill from (6, 7) inside the outline turns it
            // white, stops at the black border pixel (7, 7) and does not reach (9, 3).
            Type(game, "000000", "fff");
            game.Click("Fill");
            Paint(game, 6, 7);
            Assert.Equal("#FFFFFFFF", FilePixelAfterSave(game, 6, 7));
            Assert.Equal(Black, FilePixel(game, 7, 7));
            Assert.Equal(TestGame.St1, FilePixel(game, 9, 3));

            // Picking the erased, transparent pixel at (8, 8) leaves the field as typed, while
            // opaque pixels replace it with six hex digits.
            game.Click("Picker");
            Paint(game, 8, 8);
            Assert.True(game.Shows("fff", "TextField"));
            Paint(game, 6, 7);
            Assert.True(game.Shows("FFFFFF", "TextField"));
            Paint(game, 9, 2);
            Assert.True(game.Shows("C83232", "TextField"));
        }

        /// <summary>
        /// Saves first so the read reflects every stroke so far, since FilePixel reads only the
        /// file.
        /// </summary>
        private static string FilePixelAfterSave(TestGame game, int column, int row)
        {
            game.Click("Save");
            return FilePixel(game, column, row);
        }

        [Fact]
        public void ColourPanelParsesHexOpacityAndTone()
        {
            using var game = OpenEditor();
            // Hex entry accepts a leading # and the three-digit shorthand, so f0a expands to
            // FF00AA.
            Type(game, "000000", "#00FF00");
            Paint(game, 5, 4);
            Assert.Equal("#00FF00FF", Centre(game));
            Type(game, "#00FF00", "f0a");
            Paint(game, 5, 4);
            Assert.Equal("#FF00AAFF", Centre(game));

            // The second field showing 100 is the tone. At 150%, each channel moves halfway
            // towards 255: 0x00 becomes 0x80 and 0xAA becomes 0xD5, giving FF80D5.
            Type(game, "100", "150", 1);
            Paint(game, 5, 4);
            Assert.Equal("#FF80D5FF", Centre(game));
            // The first field showing 100 is opacity. Save Color then stores FF00AA along with the
            // 150% tone.
            Type(game, "100", "50");
            Assert.True(game.Shows("Opacity: 50%", "Label"));
            game.Click("Save Color");
            // Black at 150% tone becomes 808080, and 50% opacity gives alpha 0x80.
            Type(game, "f0a", "000");
            Paint(game, 5, 4);
            Assert.Equal("#80808080", Centre(game));

            // The colour wheel is the 120x120 texture. A click near its right edge at mid-height
            // picks a red, matched loosely for rounding. A click in its top-left corner leaves
            // that pick in place.
            Rect wheel = game.Where("120x120", "DrawTexture");
            game.Run($"click {(int)wheel.xMax - 4} {(int)wheel.center.y}", "frame");
            string picked = GUI.LastDrawn.First(d => d.Kind == "TextField").Text;
            Assert.Matches("^FF[0-2][0-9A-F][0-2][0-9A-F]$", picked);
            game.Run($"click {(int)wheel.x + 1} {(int)wheel.y + 1}", "frame");
            Assert.True(game.Shows(picked, "TextField"));

            // The first saved swatch sits just below the Saved colors label; picking it restores
            // both the colour and the tone.
            Rect swatch = game.Where("Saved colors", "Label");
            game.Run($"click {(int)swatch.x + 5} {(int)swatch.yMax + 8}", "frame");
            Assert.True(game.Shows("FF00AA", "TextField"));
            Assert.True(game.Shows("Tone (Dark/Light): 150%", "Label"));
        }

        [Fact]
        public void ViewZoomsPansResetsAndSplits()
        {
            using var game = OpenEditor();
            // The fitted width before any zoom is the baseline that Reset View must return to.
            Rect fitted = game.Where("10x10", "DrawTexture");
            game.Click("Zoom +");
            Assert.True(game.Where("10x10", "DrawTexture").width > fitted.width);
            game.Click("Reset View");
            Assert.Equal(fitted.width, game.Where("10x10", "DrawTexture").width);

            // Scrolling by 3 over the canvas zooms out.
            game.Run($"scroll {(int)fitted.center.x} {(int)fitted.center.y} 3", "frame");
            Assert.True(game.Where("10x10", "DrawTexture").width < fitted.width);
            game.Click("Reset View");

            // A drag with the trailing 2 pans: moving 40 pixels right shifts the canvas by exactly
            // 40 and paints nothing.
            game.Run($"down {(int)fitted.center.x} {(int)fitted.center.y} 2", $"move {(int)fitted.center.x + 40} {(int)fitted.center.y}",
                $"up {(int)fitted.center.x + 40} {(int)fitted.center.y} 2", "frame");
            Assert.Equal(fitted.x + 40, game.Where("10x10", "DrawTexture").x);
            Assert.Equal(TestGame.St1, Centre(game));

            int lines = GUI.LastDrawn.Count(d => d.Kind == "DrawTexture");
            game.Click("Pixel Grid: OFF");
            // The grid adds 22 textures on a 10x10 canvas, 11 vertical and 11 horizontal lines
            // bordering every cell.
            Assert.Equal(lines + 22, GUI.LastDrawn.Count(d => d.Kind == "DrawTexture"));

            Rect brush = game.Where("Brush");
            // The divider is taken as the first drawn texture 3 pixels wide; dragging it 200
            // pixels right must widen the tool panel by more than 150.
            Rect divider = GUI.LastDrawn.First(d => d.Kind == "DrawTexture" && d.ScreenRect.width == 3f).ScreenRect;
            game.Run($"down {(int)divider.x + 1} {(int)divider.center.y}", $"move {(int)divider.x + 201} {(int)divider.center.y}",
                $"up {(int)divider.x + 201} {(int)divider.center.y}", "frame");
            Assert.True(game.Where("Brush").width > brush.width + 150);
        }

        [Fact]
        public void OpenInPaintHandsTheFileToTheDesktopOpener()
        {
            using var game = OpenEditor();
            string log = Path.Combine(game.Dir, "opened.log");
            // PATH is saved and restored in finally because environment variables are process-wide
            // and shared with other tests.
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
            // The stub directory comes first on PATH, so the opener is found there; the test
            // expects the opened path to show up in the file named by XDG_OPEN_LOG.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestGame.RepoRoot, "stubs", "bin") + ":" + path);
            try
            {
                game.Click("Open in Paint");
                Assert.True(game.Shows("Opened in default image editor.", "Label"));
                // The opener runs in its own process, so the log is polled for up to five seconds,
                // 50 × 100 ms.
                for (int i = 0; i < 50 && !File.Exists(log); i++)
                    Thread.Sleep(100);
                Assert.Contains(Path.Combine("st1", "Head", "experimentHead.png"), File.ReadAllText(log));

                // With PATH pointing at a location that holds no opener, the success label must
                // not appear.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(game.Dir, "nothing"));
                game.Click("Open in Paint");
                Assert.False(game.Shows("Opened in default image editor.", "Label"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("XDG_OPEN_LOG", null);
            }
        }
    }
}
