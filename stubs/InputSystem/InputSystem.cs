// Stand-in for the Unity Input System's entry points (UnityEngine.InputSystem.InputSystem and its
// control lists). InputHost is the host's side: it makes the devices and presses their controls,
// one frame at a time.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static InputControlList<InputControl> FindControls(string path)
        {
            return new InputControlList<InputControl>(Match(path));
        }

        // "<Keyboard>/f7" names a layout, "/Keyboard/f7" a device; here each device is its own
        // layout, so both read the same. Anything else is not a control path.
        internal static bool Split(string path, out string device, out string control)
        {
            device = control = null;
            string p = (path ?? "").Trim();
            int end = p.StartsWith("<", StringComparison.Ordinal) ? p.IndexOf('>') : p.StartsWith("/", StringComparison.Ordinal) ? p.IndexOf('/', 1) : -1;
            if (end < 2) return false;
            device = p.Substring(1, end - 1);
            control = p.Substring(end + 1).TrimStart('/');
            return control.Length > 0 && (p[0] == '/' || (end + 1 < p.Length && p[end + 1] == '/'));
        }

        // The controls of the present devices a path names, letter case ignored.
        internal static List<InputControl> Match(string path)
        {
            var found = new List<InputControl>();
            if (!Split(path, out string device, out string control)) return found;
            foreach (InputDevice d in new InputDevice[] { Keyboard.current, Gamepad.current })
                if (d != null && string.Equals(d.name, device, StringComparison.OrdinalIgnoreCase))
                {
                    InputControl c = d.Control(control);
                    if (c != null) found.Add(c);
                }
            return found;
        }
    }

    public sealed class InputControlList<TControl> : IDisposable where TControl : InputControl
    {
        private readonly List<TControl> items;

        internal InputControlList(List<TControl> items) { this.items = items; }

        public int Count => items.Count;
        public TControl this[int index] => items[index];

        public void Dispose() { items.Clear(); }
    }

    public static class InputHost
    {
        private static readonly List<ButtonControl> queued = new List<ButtonControl>();

        // A fresh keyboard and gamepad with nothing pressed or queued.
        public static void Reset()
        {
            queued.Clear();
            Keyboard.current = new Keyboard();
            Gamepad.current = new Gamepad();
        }

        // The controls are held together during the next frame only. A path naming no button of
        // the present devices is refused, so a mistyped press does not pass unnoticed.
        public static void Press(params string[] paths)
        {
            var add = new List<ButtonControl>();
            foreach (string path in paths)
            {
                int before = add.Count;
                foreach (InputControl c in InputSystem.Match(path))
                    if (c is ButtonControl b) add.Add(b);
                if (add.Count == before) throw new ArgumentException("No button matches " + path, nameof(paths));
            }
            queued.AddRange(add);
        }

        public static void BeginFrame()
        {
            foreach (ButtonControl b in queued) b.Hold();
            queued.Clear();
        }

        public static void EndFrame()
        {
            foreach (InputDevice d in new InputDevice[] { Keyboard.current, Gamepad.current })
                if (d != null)
                    foreach (InputControl c in d.allControls)
                        if (c is ButtonControl b) b.down = false;
        }
    }
}
