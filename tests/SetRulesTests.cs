/*
 * Calls the plugin's set helpers directly instead of through input: name checks and normalisation,
 * the deleter's refusals, the creator's choice of template folder, the PNG emptiness check and the
 * hotkey store's parsing. Each test first builds a TestGame so the helpers work on its copied
 * CustomSprites folder. It then adds, deletes or rewrites files there before calling them.
 */
using System;
using System.IO;
using BepInEx.Logging;
using Xunit;

namespace CasualtiesUnknown.PlayerCustomizer.Tests
{
    /// <summary>The rules the set jobs rest on: names, templates, deletion guards, empty PNGs, hotkeys.</summary>
    public class SetRulesTests
    {
        [Fact]
        public void SetNamesThatCouldLeaveTheFolderAreRefused()
        {
            using var game = new TestGame();
            // Null, blank and dot names, path separators and a NUL character are all refused; a
            // name with only surrounding spaces is accepted and trimmed.
            foreach (string bad in new[] { null, "", "  ", ".", "..", " .. ", "a/b", "a\0b" })
                Assert.False(CustomSpritesRoot.IsSafeSetName(bad));
            Assert.True(CustomSpritesRoot.IsSafeSetName(" my set "));
            Assert.Equal("my set", CustomSpritesRoot.NormalizeSetName(" my set "));

            // Each refusal returns false with a message: an unsafe name first, then an existing
            // folder that is not a set, then a missing one. The real notes folder must survive the
            // attempt.
            var deleter = new SpriteSetDeleter(new ManualLogSource("test"));
            Assert.False(deleter.TryDelete("..", out string error));
            Assert.Equal("Invalid folder name.", error);
            Directory.CreateDirectory(Path.Combine(game.CustomSprites, "notes"));
            Assert.False(deleter.TryDelete("notes", out error));
            Assert.Equal("\"notes\" is not a valid sprite set.", error);
            Assert.False(deleter.TryDelete("missing", out error));
            Assert.True(Directory.Exists(Path.Combine(game.CustomSprites, "notes")));
        }

        [Fact]
        public void NewSetsTakeSt2ThenSt1AsTemplate()
        {
            using var game = new TestGame();
            var creator = new SpriteSetCreator(new ManualLogSource("test"));
            // With st2 removed, st1 is the template; the copy gets the eight files of st1's Body
            // but not its readme.txt.
            Directory.Delete(Path.Combine(game.CustomSprites, "st2"), true);

            Assert.True(creator.TryCreate("fromOne", out _));
            Assert.False(File.Exists(Path.Combine(game.CustomSprites, "fromOne", "Body", "readme.txt")));
            Assert.Equal(8, Directory.GetFiles(Path.Combine(game.CustomSprites, "fromOne", "Body")).Length);

            Directory.Delete(Path.Combine(game.CustomSprites, "st1"), true);
            // With neither template present, creation fails and leaves no folder behind.
            Assert.False(creator.TryCreate("none", out string error));
            Assert.Equal("Template folder st2 or st1 not found in CustomSprites.", error);
            Assert.False(Directory.Exists(Path.Combine(game.CustomSprites, "none")));
        }

        [Fact]
        public void EmptyMeansNoVisiblePixelOrNoReadablePng()
        {
            using var game = new TestGame();
            string head = Path.Combine(game.CustomSprites, "st1", "Head");
            string clear = Path.Combine(TestGame.RepoRoot, "tests", "data", "clear4x4.png");
            // A transparent PNG, a text file named .png and a missing file all count as empty,
            // while a real sprite does not.
            File.Copy(clear, Path.Combine(head, "clear.png"));
            File.WriteAllText(Path.Combine(head, "broken.png"), "not a png");

            Assert.True(PngSpriteAnalyzer.IsEmptySprite("st1", "Head", "clear.png"));
            Assert.True(PngSpriteAnalyzer.IsEmptySprite("st1", "Head", "broken.png"));
            Assert.True(PngSpriteAnalyzer.IsEmptySprite("st1", "Head", "missing.png"));
            Assert.False(PngSpriteAnalyzer.IsEmptySprite("st1", "Head", "experimentHead.png"));

            File.Copy(Path.Combine(head, "experimentHead.png"), Path.Combine(head, "clear.png"), true);
            // After clear.png is overwritten with visible content and its write time moved
            // forward, the check reports it as not empty.
            File.SetLastWriteTimeUtc(Path.Combine(head, "clear.png"), DateTime.UtcNow.AddMinutes(1));
            Assert.False(PngSpriteAnalyzer.IsEmptySprite("st1", "Head", "clear.png"));
        }

        [Fact]
        public void NumPadDefaultsAndStoredKeysFollowTheirRules()
        {
            // Set names and key values are matched regardless of case, so ST3 with f7 gives F7;
            // None and an unknown key name give no key.
            using var game = new TestGame(g => File.WriteAllText(Path.Combine(g.CustomSprites, "hotkeys.json"),
                "{ \"ST3\": \"f7\", \"st4\": \"None\", \"st5\": \"Bogus\" }"));
            var store = new SpriteHotkeyStore(null);

            Assert.True(store.TryGetKey("st3", out UnityEngine.KeyCode key));
            Assert.Equal(UnityEngine.KeyCode.F7, key);
            Assert.False(store.TryGetKey("st4", out _));
            Assert.False(store.TryGetKey("st5", out _));
            // A set with no stored key gets its NumPad default, as st9 does, while st0 and st10
            // get none.
            Assert.Equal("NumPad 9 (default)", store.GetKeyLabel("st9"));
            Assert.Equal("None", store.GetKeyLabel("st0"));
            Assert.Equal("None", store.GetKeyLabel("st10"));
            Assert.Equal("F7", store.GetKeyLabel("st3"));
        }
    }
}
