using System;
using System.IO;
using System.Linq;
using PlayerCustomizer.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CasualtiesUnknown.PlayerCustomizer.Tests
{
    /// <summary>
    /// A fresh copy of the example's game folder with the plug-in started on it through the
    /// example's host; disposing stops the plug-in (its patches go) and deletes the folder.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        internal const string St1 = "#C83232FF";
        internal const string St2 = "#3264C8FF";
        internal const string GameColour = "#808080FF";

        /// <summary>In-process runs stay single-player, so the multiplayer mod is never loaded here.</summary>
        internal TestGame(Action<TestGame> prepare = null)
        {
            Dir = CopyGame();
            prepare?.Invoke(this);
            Start();
        }

        internal string Dir { get; }
        internal GameHost Host { get; private set; }
        internal string CustomSprites => Path.Combine(Dir, "BepInEx", "plugins", "CustomSprites");
        internal string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "com.ixralix.playercustomizer.cfg");
        internal string Log => string.Join("\n", Host.Log);

        internal static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "example", "game")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        internal string Run(params string[] commands) => string.Concat(commands.Select(Host.Run));

        /// <summary>Whether the last frame drew a control with this text.</summary>
        internal bool Shows(string text, string kind = null) =>
            GUI.LastDrawn.Any(d => d.Text == text && (kind == null || d.Kind == kind));

        internal Rect Where(string text, string kind = "Button") =>
            GUI.LastDrawn.First(d => d.Text == text && d.Kind == kind).ScreenRect;

        /// <summary>Left-clicks the middle of a control drawn in the last frame, then runs a frame.</summary>
        internal void Click(string text, string kind = "Button")
        {
            Rect r = Where(text, kind);
            Run($"click {(int)(r.x + r.width / 2)} {(int)(r.y + r.height / 2)}", "frame");
        }

        /// <summary>The centre colour a body renderer or face field shows, e.g. "Tail" or "face.eyesGone".</summary>
        internal string Colour(string part) =>
            Run("body").Split('\n').First(l => l.StartsWith(part + ": ")).Split(' ').Last();

        internal void Restart()
        {
            Host.Stop();
            Start();
        }

        public void Dispose()
        {
            Host.Stop();
            Directory.Delete(Dir, true);
        }

        private void Start()
        {
            Host = new GameHost(Dir);
            Host.Start();
        }

        /// <summary>A fresh copy of the example's game folder in a temporary folder.</summary>
        internal static string CopyGame()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pc-test-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(RepoRoot, "example", "game"), dir);
            return dir;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
