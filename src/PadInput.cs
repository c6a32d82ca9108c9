using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace CalviRio.PlanetCrafterTeleport
{
    // One command a frame for the panel.
    internal enum Cmd
    {
        None, Up, Down, Left, Right, PageUp, PageDown, Home, End, Next, Prev,
        Activate, Back, TabLeft, TabRight, SaveHere, Actions
    }

    // Reads the keyboard and the controller into one command, and which device was used last.
    internal sealed class PadInput
    {
        private bool usingPad, playStation, padNow;
        private int seenFrame = -1;
        // Read at once, so the press that opened the panel this frame already counts.
        public bool UsingPad { get { Seen(); return usingPad; } }
        public bool PlayStation { get { Seen(); return playStation; } }

        // The device with a press this frame becomes the one in use; none keeps the last. Looked
        // at once a frame: the panel asks on every control it draws.
        private void Seen()
        {
            if (seenFrame == Time.frameCount) return;
            seenFrame = Time.frameCount;
            Gamepad g = Gamepad.current;
            padNow = g != null && AnyPressed(g);
            if (padNow)
            {
                usingPad = true;
                string name = g.displayName ?? "";
                playStation = name.IndexOf("DualShock", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("PlayStation", StringComparison.OrdinalIgnoreCase) >= 0;
                return;
            }
            Keyboard k = Keyboard.current;
            if (k != null && k.anyKey.wasPressedThisFrame) usingPad = false;
        }

        // While a field is being typed in, the keys that edit text stay with the field.
        public Cmd Read(bool typing)
        {
            Seen();
            Gamepad g = Gamepad.current;
            if (padNow)
            {
                if (g.buttonSouth.wasPressedThisFrame) return Cmd.Activate;
                if (g.buttonEast.wasPressedThisFrame) return Cmd.Back;
                if (g.dpad.up.wasPressedThisFrame) return Cmd.Up;
                if (g.dpad.down.wasPressedThisFrame) return Cmd.Down;
                if (g.dpad.left.wasPressedThisFrame) return Cmd.Left;
                if (g.dpad.right.wasPressedThisFrame) return Cmd.Right;
                if (g.leftShoulder.wasPressedThisFrame) return Cmd.TabLeft;
                if (g.rightShoulder.wasPressedThisFrame) return Cmd.TabRight;
                if (g.buttonWest.wasPressedThisFrame) return Cmd.SaveHere;
                if (g.buttonNorth.wasPressedThisFrame) return Cmd.Actions;
            }
            Keyboard k = Keyboard.current;
            if (k == null || !k.anyKey.wasPressedThisFrame) return Cmd.None;
            if (k.escapeKey.wasPressedThisFrame) return Cmd.Back;
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) return Cmd.Activate;
            if (k.upArrowKey.wasPressedThisFrame) return Cmd.Up;
            if (k.downArrowKey.wasPressedThisFrame) return Cmd.Down;
            if (k.tabKey.wasPressedThisFrame) return k.shiftKey.isPressed ? Cmd.Prev : Cmd.Next;
            if (k.pageUpKey.wasPressedThisFrame) return Cmd.PageUp;
            if (k.pageDownKey.wasPressedThisFrame) return Cmd.PageDown;
            if (typing) return Cmd.None;
            if (k.leftArrowKey.wasPressedThisFrame) return Cmd.Left;
            if (k.rightArrowKey.wasPressedThisFrame) return Cmd.Right;
            if (k.homeKey.wasPressedThisFrame) return Cmd.Home;
            if (k.endKey.wasPressedThisFrame) return Cmd.End;
            return Cmd.None;
        }

        private static bool AnyPressed(Gamepad g)
        {
            foreach (var c in g.allControls)
                if (c is ButtonControl b && b.wasPressedThisFrame) return true;
            return false;
        }

        // The binding path of the first key or button pressed this frame, for a rebind; null
        // while nothing was. Esc aborts instead.
        public static string Captured(out bool aborted)
        {
            aborted = false;
            Keyboard k = Keyboard.current;
            if (k != null && k.anyKey.wasPressedThisFrame)
            {
                if (k.escapeKey.wasPressedThisFrame) { aborted = true; return null; }
                foreach (var key in k.allKeys)
                    if (key.wasPressedThisFrame) return Under("<Keyboard>", key.path);
            }
            // A button is kept under <Gamepad>: a real pad's device name (XInputControllerWindows,
            // DualSenseGamepadHID) is no layout KeyCheck.IsPad knows, so it would read as a key.
            Gamepad g = Gamepad.current;
            if (g != null)
                foreach (var c in g.allControls)
                    if (c is ButtonControl b && b.wasPressedThisFrame) return Under("<Gamepad>", c.path);
            return null;
        }

        // "/Keyboard/f5" becomes "<Keyboard>/f5", the form the settings keep.
        private static string Under(string layout, string path)
        {
            return layout + path.Substring(path.IndexOf('/', 1));
        }
    }
}
