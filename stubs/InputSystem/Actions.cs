// Stand-in for the Unity Input System's actions (UnityEngine.InputSystem.InputAction, InputBinding,
// InputActionMap, InputActionAsset): an action bound to one control path fires while it is enabled
// and a control matching that path was pressed this frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public string path;
        // No overrides here, so the path in effect is the bound one. No composites are made either.
        public string effectivePath => path;
        public bool isComposite => false;
    }

    public sealed class InputAction : IDisposable
    {
        private readonly List<InputBinding> list = new List<InputBinding>();

        // A path that is not "<Layout>/control" (or "/Device/control") is refused; a well-formed
        // path naming no control is kept and simply matches nothing.
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (!string.IsNullOrEmpty(binding))
            {
                if (!InputSystem.Split(binding, out _, out _)) throw new ArgumentException("Not a control path: " + binding, nameof(binding));
                list.Add(new InputBinding { path = binding });
            }
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => list;

        // Resolved against the devices present now.
        public IReadOnlyList<InputControl> controls
        {
            get
            {
                var found = new List<InputControl>();
                foreach (InputBinding b in list)
                    foreach (InputControl c in InputSystem.Match(b.path))
                        if (!found.Contains(c)) found.Add(c);
                return found;
            }
        }

        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }
        public void Dispose() { enabled = false; }

        public bool WasPressedThisFrame()
        {
            if (!enabled) return false;
            foreach (InputControl c in controls)
                if (c is ButtonControl b && b.wasPressedThisFrame) return true;
            return false;
        }

        public override string ToString() { return name; }
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> list = new List<InputAction>();

        public InputActionMap(string name) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputAction> actions => list;

        // For the host building the game's maps: a button action, enabled, as the game keeps them.
        public InputAction AddAction(string name, string binding)
        {
            var a = new InputAction(name, InputActionType.Button, binding);
            a.Enable();
            list.Add(a);
            return a;
        }
    }

    public sealed class InputActionAsset
    {
        private readonly List<InputActionMap> maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => maps;

        public InputActionMap AddActionMap(string name)
        {
            var m = new InputActionMap(name);
            maps.Add(m);
            return m;
        }
    }
}
