using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    // The host's part: builds the world, loads the plug-in, runs a frame, then one frame after
    // each command read from standard input.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project example -- DIR"); return 2; }
            Start(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!Command(line)) break;
            return 0;
        }

        public static void Start(string dir)
        {
            Directory.CreateDirectory(dir);
            World.Build(Path.GetFullPath(dir));
            World.Add();
            EngineHost.Frame();
        }

        // One command, then its frames; false for quit.
        public static bool Command(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return true;
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1);
            int frames = 1;
            switch (word)
            {
                case "quit": return false;
                case "clip": GUIUtility.systemCopyBuffer = rest; break;
                case "key":
                    try { InputHost.Press(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                    catch (ArgumentException e) { Console.WriteLine(e.Message); }
                    break;
                case "type": GUIHost.Type(rest); break;
                case "click": Click(rest, 0); break;
                case "rclick": Click(rest, 1); break;
                case "frames": frames = int.Parse(rest, CultureInfo.InvariantCulture); break;
                case "screen": Screen(); break;
                case "where":
                    Vector3 at = World.Player.transform.position;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "player at {0:0.##}, {1:0.##}, {2:0.##} on {3}", at.x, at.y, at.z, World.Planet.id));
                    break;
                default: Console.WriteLine("? " + word); frames = 0; break;
            }
            for (int i = 0; i < frames; i++) EngineHost.Frame();
            return true;
        }

        // The last-drawn label equal to the text, else the first containing it.
        static void Click(string text, int button)
        {
            DrawnLabel hit = GUIHost.Labels.LastOrDefault(l => l.Text == text)
                ?? GUIHost.Labels.FirstOrDefault(l => l.Text.Contains(text, StringComparison.Ordinal));
            if (hit == null) { Console.WriteLine("no label: " + text); return; }
            GUIHost.Click(hit.Rect.center.x, hit.Rect.center.y, button);
        }

        static void Screen()
        {
            foreach (DrawnLabel l in GUIHost.Labels.OrderBy(l => l.Rect.y).ThenBy(l => l.Rect.x))
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0:0},{1:0} {2:0}x{3:0}] {4}",
                    l.Rect.x, l.Rect.y, l.Rect.width, l.Rect.height, l.Text.Replace("\n", " / ")));
        }
    }
}
