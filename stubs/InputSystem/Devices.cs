// Stand-in for the Unity Input System's devices (UnityEngine.InputSystem.InputDevice, Keyboard,
// Gamepad): one keyboard and one gamepad, made fresh by InputHost.Reset, with the controls the
// mod reads or binds to.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        private readonly List<InputControl> controls = new List<InputControl>();

        internal InputDevice(string name, string displayName)
        {
            this.name = name;
            this.displayName = displayName;
        }

        // The layout and device name paths use: "<Keyboard>/f7" and "/Keyboard/f7".
        public string name { get; }
        // What the device calls itself; the host may rename it (e.g. "DualSense Wireless Controller").
        public string displayName { get; set; }
        public IReadOnlyList<InputControl> allControls => controls;

        internal void Add(InputControl control) { controls.Add(control); }

        internal InputControl Control(string local)
        {
            foreach (InputControl c in controls)
                if (string.Equals(c.local, local, System.StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly List<KeyControl> keys = new List<KeyControl>();

        public static Keyboard current { get; internal set; }

        internal Keyboard() : base("Keyboard", "Keyboard")
        {
            anyKey = new AnyKeyControl(this);
            var names = new List<string>();
            for (char c = 'a'; c <= 'z'; c++) names.Add(c.ToString());
            for (int i = 0; i <= 9; i++) names.Add("digit" + i);
            for (int i = 1; i <= 12; i++) names.Add("f" + i);
            names.AddRange(new[] { "escape", "enter", "numpadEnter", "tab", "space", "backspace", "leftShift", "shift",
                "upArrow", "downArrow", "leftArrow", "rightArrow", "pageUp", "pageDown", "home", "end", "insert",
                "delete", "backquote" });
            foreach (string n in names) keys.Add(new KeyControl(this, n));
            // Shift reads as down whenever the left shift key is.
            Key("leftShift").also = Key("shift");
        }

        public AnyKeyControl anyKey { get; }
        public IReadOnlyList<KeyControl> allKeys => keys;
        public KeyControl upArrowKey => Key("upArrow");
        public KeyControl downArrowKey => Key("downArrow");
        public KeyControl leftArrowKey => Key("leftArrow");
        public KeyControl rightArrowKey => Key("rightArrow");
        public KeyControl enterKey => Key("enter");
        public KeyControl numpadEnterKey => Key("numpadEnter");
        public KeyControl escapeKey => Key("escape");
        public KeyControl tabKey => Key("tab");
        public KeyControl shiftKey => Key("shift");
        public KeyControl pageUpKey => Key("pageUp");
        public KeyControl pageDownKey => Key("pageDown");
        public KeyControl homeKey => Key("home");
        public KeyControl endKey => Key("end");

        private KeyControl Key(string local) { return (KeyControl)Control(local); }
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        internal Gamepad() : base("Gamepad", "Xbox Controller")
        {
            buttonSouth = new ButtonControl(this, "buttonSouth");
            buttonEast = new ButtonControl(this, "buttonEast");
            buttonWest = new ButtonControl(this, "buttonWest");
            buttonNorth = new ButtonControl(this, "buttonNorth");
            leftShoulder = new ButtonControl(this, "leftShoulder");
            rightShoulder = new ButtonControl(this, "rightShoulder");
            new ButtonControl(this, "leftTrigger");
            new ButtonControl(this, "rightTrigger");
            new ButtonControl(this, "leftStickPress");
            new ButtonControl(this, "rightStickPress");
            selectButton = new ButtonControl(this, "select");
            startButton = new ButtonControl(this, "start");
            dpad = new DpadControl(this);
        }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl startButton { get; }
        public DpadControl dpad { get; }
    }
}
