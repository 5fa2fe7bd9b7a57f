/*
 * Checks, on a fresh TestGame copy of the example game, the rules multiplayer skins depend on. It
 * builds PlayerSkinPackage from a set folder, from loaded sprites and from zip bytes, and
 * throttles sends per sprite with LivePreviewDebouncer. It also has MultiplayerRegistry hold a
 * package until its body is registered. Zip assembles in-memory archives with hand-picked entries
 * for the zip cases.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Xunit;

namespace CasualtiesUnknown.PlayerCustomizer.Tests
{
    /// <summary>The rules multiplayer skins rest on, in process and without the multiplayer mod.</summary>
    public class SkinPackageTests
    {
        private static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            using var stream = new MemoryStream();
            // The archive leaves the stream open and must be disposed before ToArray, because
            // disposing writes the zip's central directory.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, data) in entries)
                {
                    using Stream entry = archive.CreateEntry(name).Open();
                    entry.Write(data, 0, data.Length);
                }
            }
            return stream.ToArray();
        }

        [Fact]
        public void PackagesComeFromSetFoldersLoadedSpritesAndOnlyThePngsOfAZip()
        {
            using var game = new TestGame();
            PlayerSkinPackage folder = PlayerSkinPackage.FromSetFolder("st2");
            Assert.Equal(11, folder.Sprites.Count);
            Assert.Null(PlayerSkinPackage.FromSetFolder("missing"));

            var loaded = new Dictionary<string, Sprite>(folder.Sprites);
            // Destroying one texture before building from loaded sprites shows that a sprite whose
            // texture is gone is dropped, so 11 becomes 10.
            Object.Destroy(loaded["experimentTail"].texture);
            game.Run("frame");
            PlayerSkinPackage fromLoaded = PlayerSkinPackage.FromLoadedSprites("st2", loaded);
            Assert.Equal(10, fromLoaded.Sprites.Count);
            // Round trip: the zip made from the ten loaded sprites reads back as the same ten.
            Assert.Equal(10, PlayerSkinPackage.FromZipBytes("", fromLoaded.ZipBytes).Sprites.Count);
            Assert.Null(PlayerSkinPackage.FromLoadedSprites("st2", new Dictionary<string, Sprite>()));

            byte[] png = File.ReadAllBytes(Path.Combine(game.CustomSprites, "st1", "Head", "experimentHead.png"));
            // Of these four entries, only the PNG that decodes is expected to survive: text files,
            // directory entries and undecodable .png data are all skipped.
            byte[] zip = Zip(("Head/a.png", png), ("notes.txt", new byte[] { 1 }), ("Body/", new byte[0]), ("bad.png", new byte[] { 1, 2 }));
            var package = PlayerSkinPackage.FromZipBytes("", zip);
            // Keys are file names without folder or extension, so "Head/a.png" becomes "a".
            Assert.Equal(new[] { "a" }, package.Sprites.Keys);
            Assert.Equal(10, package.Sprites["a"].texture.width);
            // A zip with no usable PNG gives null rather than an empty package.
            Assert.Null(PlayerSkinPackage.FromZipBytes("", Zip(("bad.png", new byte[] { 1, 2 }))));
        }

        [Fact]
        public void EachSpriteIsSentAtMostOnceAQuarterSecond()
        {
            using var game = new TestGame();
            var debouncer = new LivePreviewDebouncer();
            Assert.True(debouncer.ShouldSend("experimentHead"));
            game.Run("frame 2");
            // The second call for "experimentHead" two frames later is refused, yet another sprite
            // name is still allowed, so the limit is kept per sprite.
            Assert.False(debouncer.ShouldSend("experimentHead"));
            Assert.True(debouncer.ShouldSend("experimentTail"));
            game.Run("frame");
            Assert.True(debouncer.ShouldSend("experimentHead"));
            // Reset forgets earlier sends, so "experimentTail" passes again at once.
            debouncer.Reset();
            Assert.True(debouncer.ShouldSend("experimentTail"));
        }

        [Fact]
        public void ASkinThatArrivesBeforeItsBodyIsWornOnceTheBodyComesAndDroppedWithThePlayer()
        {
            using var game = new TestGame();
            try
            {
                // The package is applied before player 7 has a body; it is worn only after
                // Register and a frame.
                MultiplayerRegistry.ApplyPackage(7, PlayerSkinPackage.FromSetFolder("st2"));
                Body body = game.Host.BuildBody("Player7");
                MultiplayerRegistry.Register(7, body);
                game.Run("frame");
                SpriteRenderer tail = body.GetComponentsInChildren<TailScript>()[0].GetComponent<SpriteRenderer>();
                Assert.Equal(TestGame.St2, ((Color32)tail.sprite.texture.GetPixel(6, 3)).ToString());

                MultiplayerRegistry.ApplySpritePatch(7, "experimentTail",
                    File.ReadAllBytes(Path.Combine(game.CustomSprites, "st1", "Body", "experimentTail.png")), "");
                // A sprite patch repaints the worn tail at once, with no frame in between.
                Assert.Equal(TestGame.St1, ((Color32)tail.sprite.texture.GetPixel(6, 3)).ToString());

                Sprite worn = tail.sprite;
                MultiplayerRegistry.Remove(7);
                // After Remove, a sprite swapped in by the game must stay as it is on the next
                // frame instead of being reskinned.
                tail.sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero, 8f);
                tail.sprite.name = "experimentTail";
                game.Run("frame");
                Assert.NotSame(worn, tail.sprite);
                Assert.False(MultiplayerRegistry.TryGet(7, out _));
            }
            finally
            {
                // The registry is static, so clearing it keeps player 7 from leaking into other
                // tests.
                MultiplayerRegistry.Clear();
            }
        }
    }
}
