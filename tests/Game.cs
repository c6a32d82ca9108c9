using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalviRio.PlanetCrafterTeleport.Tests
{
    // The example's world with the plug-in started in a folder of its own, driven by the
    // example's own commands. The engine is static, so tests run one at a time.
    internal sealed class Game : IDisposable
    {
        public readonly string Dir;
        public readonly List<string> Log = new List<string>();

        public Game(string dir = null)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "cvt-" + Guid.NewGuid().ToString("N"));
            Restart();
        }

        // The plug-in started again on the same folder, as the next session of the game.
        public void Restart()
        {
            EngineHost.Output = Log.Add;
            Program.Start(Dir);
        }

        public Game Do(params string[] commands)
        {
            foreach (string c in commands) Program.Command(c);
            return this;
        }

        public bool Shows(string text) { return GUIHost.Labels.Any(l => l.Text.Contains(text, StringComparison.Ordinal)); }
        public bool Logged(string text) { return Log.Any(l => l.Contains(text, StringComparison.Ordinal)); }
        public string Clip { get { return GUIUtility.systemCopyBuffer; } set { GUIUtility.systemCopyBuffer = value; } }
        public Vector3 At { get { return World.Player.transform.position; } }
        public string PlacesPath { get { return Path.Combine(Dir, "calvirio.planetcrafter.teleport.places.json"); } }

        // Opens Places and lets it settle.
        public Game Open() { return Do("key <Keyboard>/f3", "frames 12"); }

        public void Dispose()
        {
            EngineHost.Output = Console.WriteLine;
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
