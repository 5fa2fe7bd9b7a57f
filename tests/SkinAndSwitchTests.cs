/*
 * Starts the game through TestGame and checks which sprite set ends up on the player: the set
 * named in the config, the first set when that one is gone, or none when no set folder exists.
 * Further tests check that bodies built later and reloaded scenes get the current set. They also
 * check that NumPad and custom hotkeys switch sets, that the choice survives a restart, and that
 * switching is blocked while the window is open. Setup callbacks run before the game starts, so
 * they can change the config or CustomSprites first.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace CasualtiesUnknown.PlayerCustomizer.Tests
{
    /// <summary>Jobs 1-3: the start, skinning the player, switching sets by key.</summary>
    public class SkinAndSwitchTests
    {
        [Fact]
        public void StartLoadsTheSetSavedInTheConfig()
        {
            // The config is written before the start, so LastCharacter selects st2.
            using var game = new TestGame(g =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(g.ConfigFile));
                File.WriteAllText(g.ConfigFile, "[General]\nLastCharacter = st2\n");
            });

            Assert.Equal(TestGame.St2, game.Colour("experimentUpTorso"));
            // Log lines are matched in the plugin's own Russian wording, including the number of
            // sprites loaded.
            Assert.Contains("Загружено 11 спрайтов для st2", game.Log);
        }

        [Fact]
        public void StartWithoutAnySetWarnsAndLeavesTheGameSprites()
        {
            // With CustomSprites deleted, the start recreates the folder and warns, and the torso
            // keeps the game's colour.
            using var game = new TestGame(g => Directory.Delete(g.CustomSprites, true));

            game.Run("frame");
            Assert.True(Directory.Exists(game.CustomSprites));
            Assert.Contains("[Warning: Player Customizer] CustomSprites/st* не найдены", game.Log);
            Assert.Equal(TestGame.GameColour, game.Colour("experimentUpTorso"));
        }

        [Fact]
        public void StartFallsBackToTheFirstSetAndTheConfigFollows()
        {
            using var game = new TestGame(g =>
            {
                // Renaming st1 to alpha and naming a missing set leaves alpha as the first set;
                // the start loads it and writes it back to the config.
                Directory.Move(Path.Combine(g.CustomSprites, "st1"), Path.Combine(g.CustomSprites, "alpha"));
                Directory.CreateDirectory(Path.GetDirectoryName(g.ConfigFile));
                File.WriteAllText(g.ConfigFile, "[General]\nLastCharacter = gone\n");
            });

            Assert.Contains("LastCharacter = alpha", File.ReadAllText(game.ConfigFile));
            Assert.Equal(TestGame.St1, game.Colour("experimentUpTorso"));
        }

        [Fact]
        public void EveryAppearingBodyAndReloadedSceneGetsTheSetWhereTheNamesMatch()
        {
            using var game = new TestGame();
            // A body built after the start is skinned by the next frame.
            Body late = game.Host.BuildBody("Late");
            game.Run("frame");

            // Reads a sprite's centre pixel directly, for parts reached through components rather
            // than by name.
            string Centre(Sprite s) => ((Color32)s.texture.GetPixel(s.texture.width / 2, s.texture.height / 2)).ToString();
            var face = late.GetComponentsInChildren<FacialExpression>()[0];
            Assert.Equal(TestGame.St1, Centre(late.GetComponentsInChildren<TailScript>()[0].GetComponent<SpriteRenderer>().sprite));
            Assert.Equal(TestGame.St1, Centre(late.GetComponentsInChildren<Limb>()[1].GetComponent<SpriteRenderer>().sprite));
            Assert.Equal(TestGame.St1, Centre(face.defaultHead));
            Assert.Equal(TestGame.St1, Centre(face.eyeList[0].front));
            // Only sprites whose names the set provides are replaced, so eyesGone and
            // experimentFoot keep the game's own colour.
            Assert.Equal(TestGame.GameColour, Centre(face.eyesGone));
            Assert.Equal(TestGame.GameColour, game.Colour("experimentFoot"));

            // After the switch to set 2, a scene reload must still show set 2.
            game.Run("key Keypad2", "frame", "scene");
            Assert.Equal(TestGame.St2, game.Colour("Tail"));
            Assert.Equal(TestGame.St2, game.Colour("face.defaultHeadMouth"));
        }

        [Fact]
        public void NumPadSwitchesAndTheChoiceIsLoadedOnTheNextStart()
        {
            using var game = new TestGame();
            game.Run("key Keypad2", "frame");
            Assert.Equal(TestGame.St2, game.Colour("experimentHead"));

            game.Restart();
            Assert.Equal(TestGame.St2, game.Colour("experimentHead"));

            // Keypad7 names a set with no folder; the switch is refused with a log line and set 2
            // stays on.
            game.Run("key Keypad7", "frame");
            Assert.Contains("Папка для st7 не найдена.", game.Log);
            Assert.Equal(TestGame.St2, game.Colour("experimentHead"));
        }

        [Fact]
        public void CustomKeyTakesTheSetsNumPadDefaultAway()
        {
            // st2's custom F6 replaces its NumPad 2 default, so Keypad2 does nothing, while st1's
            // invalid key leaves its Keypad1 default working.
            using var game = new TestGame(g =>
                File.WriteAllText(Path.Combine(g.CustomSprites, "hotkeys.json"), "{\n  \"st2\": \"F6\",\n  \"st1\": \"Nope\"\n}\n"));

            game.Run("key Keypad2", "frame");
            Assert.Equal(TestGame.St1, game.Colour("experimentHead"));
            game.Run("key F6", "frame");
            Assert.Equal(TestGame.St2, game.Colour("experimentHead"));
            game.Run("key Keypad1", "frame");
            Assert.Equal(TestGame.St1, game.Colour("experimentHead"));
        }

        [Fact]
        public void NoSwitchingWhileTheWindowIsOpen()
        {
            using var game = new TestGame();
            // F4 opens the window; the Keypad2 press while it is open leaves st1 in place.
            game.Run("key F4", "frame", "frame", "key Keypad2", "frame");

            Assert.Equal(TestGame.St1, game.Colour("experimentHead"));
        }
    }
}
