// Stand-in for the Unity Input System's controls (UnityEngine.InputSystem.InputControl and the
// UnityEngine.InputSystem.Controls button, key and d-pad controls): a control is held for one frame
// when the host presses it, so it reads as pressed and as pressed this frame during that frame.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        // The path below the device, e.g. "f7" or "dpad/up"; what binding paths are matched on.
        internal readonly string local;

        internal InputControl(InputDevice device, string local)
        {
            this.device = device;
            this.local = local;
            int slash = local.LastIndexOf('/');
            name = slash < 0 ? local : local.Substring(slash + 1);
            device.Add(this);
        }

        public string name { get; }
        public InputDevice device { get; }
        public string path => "/" + device.name + "/" + local;

        public override string ToString() { return path; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool down;
        // A control that a press of this one also holds (left shift holds shift).
        internal ButtonControl also;

        internal ButtonControl(InputDevice device, string local) : base(device, local) { }

        // Every host press is a whole press: down at the frame's start, up at its end.
        public virtual bool isPressed => down;
        public virtual bool wasPressedThisFrame => down;

        internal void Hold()
        {
            down = true;
            if (also != null) also.Hold();
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Keyboard keyboard, string local) : base(keyboard, local) { }
    }

    // Down while any key of its keyboard is down.
    public sealed class AnyKeyControl : ButtonControl
    {
        private readonly Keyboard keyboard;

        internal AnyKeyControl(Keyboard keyboard) : base(keyboard, "anyKey") { this.keyboard = keyboard; }

        public override bool isPressed => Any();
        public override bool wasPressedThisFrame => Any();

        private bool Any()
        {
            foreach (KeyControl k in keyboard.allKeys)
                if (k.down) return true;
            return false;
        }
    }

    public sealed class DpadControl : InputControl
    {
        internal DpadControl(InputDevice device) : base(device, "dpad")
        {
            up = new ButtonControl(device, "dpad/up");
            down = new ButtonControl(device, "dpad/down");
            left = new ButtonControl(device, "dpad/left");
            right = new ButtonControl(device, "dpad/right");
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }
}
