using System;
using System.Collections.Generic;

namespace CalviRio.PlanetCrafterTeleport
{
    // The settings the panel reads each frame, as Plugin.Awake fills them from the config.
    internal sealed class Look
    {
        public Func<int> TextSize, Opacity;
        public Func<bool> Left, Compact, ReducedMotion, QuickTeleport, CloseAfter, Sounds;
        // Sets a setting by its id ("Appearance.TextSize") from its config string.
        public Action<string, string> Set;
    }

    // What the panel asks of the plug-in that owns it.
    internal interface IPanelHost
    {
        Look Look { get; }
        bool Busy { get; }
        string Version { get; }
        string Binding(string action);
        // Null when the key was set, else the sentence that refused it.
        string SetBinding(string action, string path);
        List<GameBinding> GameBindings();
        List<string> GameSaves();
        string Diagnostics();
        void ReplayFirstRun();
        void Opened(string line);
        void Sound(bool ok);
        void GoBack();
        void Go(TeleportRequest request, string label);
    }

    // The icons Panel and Theme draw, in the order of the cells of icons.png.
    internal enum Icon
    {
        Check, Clipboard, Clock, Close, Down, Folder, Found, Gamepad, Gear, Go, Help, Keyboard,
        Map, Pencil, Return, Right, Save, Star, StarFilled, Trash, Undo, Warn
    }
}
