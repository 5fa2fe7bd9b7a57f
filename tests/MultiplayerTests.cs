/*
 * Runs the example program as separate dotnet processes, one per player, feeding each a script of
 * commands on standard input and returning what it prints. A client run saves its outgoing
 * messages into a temporary folder. A later server run delivers those files as if a client had
 * sent them and saves its own outgoing messages. A further client run then delivers one of those,
 * so the saved files carry data between the processes in that order. Each run gets its own copy of
 * the game folder, and Dispose removes every copy along with the shared message folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CasualtiesUnknown.PlayerCustomizer.Tests
{
    /// <summary>
    /// Job 14. Each multiplayer run is the start in a process of its own, as two players' games are;
    /// they talk through saved message files.
    /// </summary>
    public sealed class MultiplayerTests : IDisposable
    {
        /// <summary>
        /// Game copies made by Start, kept so Dispose can delete each one after the test.
        /// </summary>
        private readonly List<string> _dirs = new List<string>();
        /// <summary>
        /// One message root per test instance; the random name keeps concurrent tests from sharing
        /// saved message files, and the runs' mp save commands write into subfolders beneath it.
        /// </summary>
        private readonly string _messages = Path.Combine(Path.GetTempPath(), "pc-mp-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The message folder joins the list only here; Where(Directory.Exists) skips any path
            // never created, since Directory.Delete throws on a missing folder.
            foreach (string dir in _dirs.Append(_messages).Where(Directory.Exists))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// Launches one player's game as a child process and returns everything it printed. mp is
        /// split on single spaces into extra arguments, so "--mp client 2" becomes three arguments
        /// after the game folder. Commands are written one per line and followed by quit, so the
        /// process ends once the script is used up.
        /// </summary>
        private string Start(string mp, params string[] commands)
        {
            string dir = TestGame.CopyGame();
            _dirs.Add(dir);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PlayerCustomizer.Example.dll"));
            start.ArgumentList.Add(dir);
            foreach (string arg in mp.Split(' '))
                start.ArgumentList.Add(arg);
            using Process run = Process.Start(start);
            // Standard error is read asynchronously before input is written and output read;
            // reading the two pipes one after the other could block if the child filled the error
            // pipe while the test waited on output.
            var errors = run.StandardError.ReadToEndAsync();
            run.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
            // Closing input marks the end of the script, so the child never waits for more
            // commands.
            run.StandardInput.Close();
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            // Any text at all on standard error fails the test.
            Assert.Equal("", errors.Result);
            return output;
        }

        private string Messages(string name) => Path.Combine(_messages, name);

        /// <summary>The centre colour of a body part in the first body printed.</summary>
        private static string Part(string output, string part) =>
            output.Split('\n').First(l => l.StartsWith(part + ": ")).Split(' ').Last();

        [Fact]
        public void SkinsTravelFromClientThroughServerToOtherClients()
        {
            // c2 is saved after the Keypad2 switch and a frame; its first file is then delivered
            // to the server as client 2's skin.
            Start("--mp client 2", "mp save " + Messages("boot"), "key Keypad2", "frame", "mp save " + Messages("c2"));
            string skin = Path.Combine(Messages("c2"), "000-to-server.bin");

            // The same skin file is delivered with sender 3 and then with sender 2. The assertions
            // expect it to be applied once, for client 2, and relayed only to client 3. Clients 5
            // and 6 join after client 2 leaves, so no skin of client 2 is pushed to them, and the
            // scene reload between those joins does not change that.
            string server = Start("--mp server 1", "mp join 2", "mp join 3",
                $"mp deliver {skin} 3", $"mp deliver {skin} 2", "body 2", "mp sent", "mp save " + Messages("s1"),
                "mp join 4", "mp leave 2", "mp join 5", "scene", "mp join 6", "mp sent");
            Assert.Equal(TestGame.St2, Part(server, "Tail"));
            Assert.Single(server.Split('\n'), l => l.Contains("Server applied skin from client 2"));
            Assert.Contains("to 3: message 17240 owner 2", server);
            Assert.DoesNotContain("to 2: message 17240 owner 2", server);
            Assert.Contains("Pushed existing skin of client 2 to new client 4", server);
            Assert.DoesNotContain("of client 2 to new client 5", server);
            Assert.DoesNotContain("of client 2 to new client 6", server);

            // The server's saved files are numbered in order; this one, addressed to client 3, is
            // taken as the relayed skin.
            string relay = Path.Combine(Messages("s1"), "002-to-3.bin");
            // Client 3 receives the relay with sender 1 and prints client 2's body, then its own.
            // The text after "Remote skin" is split on the head line, so bodies[1] is the remote
            // body wearing set 2 and bodies[2] is the local one still on set 1.
            string other = Start("--mp client 3", "mp join 2", $"mp deliver {relay} 1", "body 2", "body");
            string[] bodies = other.Split("Remote skin")[1].Split("experimentHead: ");
            Assert.Equal(TestGame.St2, Part(bodies[1], "experimentUpTorso"));
            Assert.Equal(TestGame.St1, Part(bodies[2], "experimentUpTorso"));
        }

        [Fact]
        public void LiveEditsSendOneSpriteAtMostEveryQuarterSecondAndSaveSendsTheSet()
        {
            // The two clicks before the live save fall within a quarter second, so only one file
            // is saved there. After wait 0.3 more clicks follow, and mp sent reports both message
            // numbers asserted below.
            string client = Start("--mp client 2", "key F4", "frame", "click 600 370", "frame", "mp save " + Messages("boot"),
                "click 1063 558", "frame", "click 1063 526", "frame", "mp save " + Messages("live"),
                "wait 0.3", "click 1079 526", "frame", "click 200 486", "frame", "mp sent");
            Assert.Single(Directory.GetFiles(Messages("live")));
            Assert.Contains("to server: message 17241 owner 2", client);
            Assert.Contains("to server: message 17240 owner 2", client);

            string patch = Path.Combine(Messages("live"), "000-to-server.bin");
            // The server applies the one live patch from client 2 and prints that body. Only the
            // text after "joined 2" is searched, so the first match is client 2's body.
            string server = Start("--mp server 1", "mp join 2", $"mp deliver {patch} 2", "body 2");
            string body = server.Split("joined 2")[1];
            // The patched head is black, while Tail, which the patch did not carry, keeps the
            // game's own colour.
            Assert.Equal("#000000FF", Part(body, "experimentHead"));
            Assert.Equal(TestGame.GameColour, Part(body, "Tail"));
        }

        [Fact]
        public void SinglePlayerSaysSoAfterTwoMinutes()
        {
            using var game = new TestGame();
            // 119 seconds is just under two minutes, so the notice must not appear yet; one more
            // second crosses the mark.
            game.Run("wait 119");
            Assert.DoesNotContain("not detected", game.Log);
            game.Run("wait 1");
            Assert.Contains("KrokoshaCasualtiesMP not detected — single-player skins only.", game.Log);
        }
    }
}
