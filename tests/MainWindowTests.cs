/*
 * Opens the sprite-editing window with F4 in a fresh TestGame and checks its behaviour through
 * what the GUI draws (Shows, Where, GUI.LastDrawn), the player's part colours, and the files under
 * CustomSprites and the config file. Tests cover dragging, closing with Escape or a button,
 * selecting and activating sets, hotkey capture, creating and deleting sets, and opening files and
 * part variants.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CasualtiesUnknown.PlayerCustomizer.Tests
{
    /// <summary>Jobs 4-9: the "Edit Sprite" window, its sets list, hotkeys, new and delete dialogs and files.</summary>
    public class MainWindowTests
    {
        /// <summary>
        /// The optional prepare action is handed to TestGame so a test can change files under the
        /// game's folders. The caller owns the returned game and disposes it.
        /// </summary>
        private static TestGame OpenWindow(System.Action<TestGame> prepare = null)
        {
            var game = new TestGame(prepare);
            game.Run("key F4", "frame");
            return game;
        }

        [Fact]
        public void WindowOpensClosesAndMovesWithItsPreview()
        {
            using var game = OpenWindow();
            Assert.True(game.Shows("Edit Sprite"));
            var title = game.Where("Edit Sprite", "Label");
            var preview = game.Where("Character model preview", "Label");

            // Dragging from 600,130 to 700,230 moves the window by 100 on each axis; the title's x
            // and the preview's y both shift by 100, so the preview moves with the window.
            game.Run("down 600 130", "move 700 230", "up 700 230", "frame");
            Assert.Equal(title.x + 100, game.Where("Edit Sprite", "Label").x);
            Assert.Equal(preview.y + 100, game.Where("Character model preview", "Label").y);

            game.Click("+ New");
            // The first Escape closes only the New dialog; the second closes the window itself.
            game.Run("key Escape", "frame");
            Assert.True(game.Shows("Edit Sprite"));
            Assert.False(game.Shows("New sprite set"));
            game.Run("key Escape", "frame");
            Assert.False(game.Shows("Edit Sprite"));

            game.Run("key F4", "frame");
            // The button drawn with empty text closes the window.
            game.Click("", "Button");
            Assert.False(game.Shows("Edit Sprite"));
        }

        [Fact]
        public void SelectingAndActivatingASetSwitchesThePlayerAndIsRemembered()
        {
            using var game = OpenWindow();
            // A leading "* " marks the active set, which is st1 at the start.
            Assert.True(game.Shows("* st1", "Button"));

            game.Click("st2");
            Assert.True(game.Shows("st2", "Label"));
            // Selecting st2 only shows it. The player's colours change only on Use / Activate,
            // which also writes LastCharacter to the config file.
            Assert.Equal(TestGame.St1, game.Colour("experimentUpTorso"));
            game.Click("Use / Activate");

            Assert.Equal(TestGame.St2, game.Colour("experimentUpTorso"));
            Assert.True(game.Shows("* st2", "Button"));
            Assert.True(game.Shows("Activated \"st2\".", "Label"));
            Assert.True(game.Shows(game.CustomSprites, "Label"));
            Assert.Contains("LastCharacter = st2", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void HotkeyIsCapturedRefusedWhenTakenAndCleared()
        {
            using var game = OpenWindow();
            game.Click("st2");
            Assert.True(game.Shows("Key: NumPad 2 (default)"));
            // Clicking the key label starts capture, and the next key, F6, is saved to
            // hotkeys.json under st2.
            game.Click("Key: NumPad 2 (default)");
            game.Run("key F6", "frame");
            Assert.Contains("\"st2\": \"F6\"", File.ReadAllText(Path.Combine(game.CustomSprites, "hotkeys.json")));
            Assert.True(game.Shows("Key: F6"));

            game.Click("* st1");
            game.Click("Key: NumPad 1 (default)");
            // F6 is then refused for st1 because st2 holds it. Capture stays open, shown as [ ...
            // ], until Escape cancels it without closing the window.
            game.Run("key F6", "frame");
            Assert.True(game.Shows("F6 already used by \"st2\".", "Label"));
            Assert.True(game.Shows("[ ... ]", "Box"));
            game.Run("key Escape", "frame");
            Assert.True(game.Shows("Hotkey assign cancelled.", "Label"));
            Assert.True(game.Shows("Edit Sprite"));

            game.Click("st2");
            // Clear removes st2's entry from hotkeys.json, and the label falls back to the default
            // key.
            game.Click("Clear");
            Assert.True(game.Shows("Key: NumPad 2 (default)"));
            Assert.DoesNotContain("st2", File.ReadAllText(Path.Combine(game.CustomSprites, "hotkeys.json")));
        }

        [Fact]
        public void NewSetIsMadeFromTheTemplateWithBlankPngsOrRefused()
        {
            using var game = OpenWindow();
            game.Click("+ New");
            game.Click("", "TextField");
            game.Run("type a/b", "frame");
            game.Click("Create");
            Assert.True(game.Shows("Invalid name (letters, numbers, _ - only).", "Label"));

            // Three backspaces erase the three characters of a/b before the next name is typed;
            // st1 is then refused because its folder exists.
            game.Run("key Backspace", "key Backspace", "key Backspace", "frame", "type st1", "frame");
            game.Click("Create");
            Assert.True(game.Shows("Folder \"st1\" already exists.", "Label"));

            game.Run("key Backspace", "key Backspace", "key Backspace", "frame", "type mine", "frame");
            game.Click("Create");

            string mine = Path.Combine(game.CustomSprites, "mine");
            Assert.True(File.Exists(Path.Combine(mine, "Body", "readme.txt")));
            Assert.Equal(Directory.GetFiles(Path.Combine(game.CustomSprites, "st2", "Head")).Length,
                Directory.GetFiles(Path.Combine(mine, "Head")).Length);
            // Substring(19) drops the 19 characters of "experimentUpTorso: ", leaving size and
            // colour: the new set's torso is a blank 8x12 image with every channel zero.
            Assert.Equal("experimentUpTorso 8x12 #00000000",
                game.Run("body").Split('\n').First(l => l.StartsWith("experimentUpTorso:")).Substring(19));
            // The new set is active right away because Activate after create starts ticked.
            Assert.True(game.Shows("* mine", "Button"));

            game.Click("+ New");
            game.Click("", "TextField");
            game.Run("type other", "frame");
            // Clicking the ticked toggle clears it, so the set named other is created while mine
            // stays active.
            game.Click("[x] Activate after create", "Toggle");
            game.Click("Create");
            Assert.True(Directory.Exists(Path.Combine(game.CustomSprites, "other")));
            Assert.True(game.Shows("* mine", "Button"));

            game.Click("+ New");
            game.Click("Cancel");
            Assert.False(game.Shows("New sprite set"));
        }

        [Fact]
        public void DeleteArmsAfterFiveSecondsAndReplacesTheActiveSet()
        {
            using var game = OpenWindow(g =>
                File.WriteAllText(Path.Combine(g.CustomSprites, "hotkeys.json"), "{ \"st1\": \"F6\" }"));
            // No cancels the deletion. A second Delete arms a five-second countdown, during which
            // clicking Yes (5) deletes nothing.
            game.Click("Delete");
            game.Click("No");
            Assert.True(game.Shows("Delete cancelled.", "Label"));

            game.Click("Delete");
            Assert.True(game.Shows("Yes (5)"));
            game.Click("Yes (5)");
            Assert.True(Directory.Exists(Path.Combine(game.CustomSprites, "st1")));

            // After five seconds, plain Yes deletes the folder and drops st1's hotkey from
            // hotkeys.json. Because st1 was active, the player also switches to st2's colours.
            game.Run("wait 5");
            game.Click("Yes");
            Assert.False(Directory.Exists(Path.Combine(game.CustomSprites, "st1")));
            Assert.DoesNotContain("st1", File.ReadAllText(Path.Combine(game.CustomSprites, "hotkeys.json")));
            Assert.Equal(TestGame.St2, game.Colour("experimentHead"));
            Assert.True(game.Shows("Deleted \"st1\" permanently.", "Label"));
        }

        [Fact]
        public void FilesAndModelPreviewOpenTheEditorOnTheirSet()
        {
            // st2's head image is overwritten with a clear 4x4 PNG so that the file list marks it
            // [empty].
            using var game = OpenWindow(g =>
                File.WriteAllBytes(Path.Combine(g.CustomSprites, "st2", "Head", "experimentHead.png"),
                    File.ReadAllBytes(Path.Combine(TestGame.RepoRoot, "tests", "data", "clear4x4.png"))));
            game.Click("st2");
            Assert.True(game.Shows("[empty] experimentHead.png"));
            Assert.True(game.Shows("experimentEyeOpen.png"));

            game.Click("Head", "Label");
            Assert.True(game.Shows("Head variants", "Label"));
            // Variant thumbnails are drawn as labels 64 wide; after Show All there must be more of
            // them than in the head-only list.
            int variants = UnityEngine.GUI.LastDrawn.Count(d => d.Text.StartsWith("experimentHe") && d.Kind == "Label" && d.ScreenRect.width == 64);
            game.Click("Show All");
            int all = UnityEngine.GUI.LastDrawn.Count(d => d.Kind == "Label" && d.ScreenRect.width == 64);
            Assert.True(all > variants);

            // Clicking the tail file opens the editor on st2/Body/experimentTail.png, and the
            // player's Tail part then has st2's colour.
            game.Click("experimentTail.png");
            Assert.True(game.Shows("st2/Body/experimentTail.png", "Label"));
            Assert.Equal(TestGame.St2, game.Colour("Tail"));
        }
    }
}
