using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.InputSystem;

namespace CalviRio.PlanetCrafterTeleport
{
    // A config key string bound as an action, with the raw-device fallback that
    // keeps a gap in the action service from silencing it.
    internal sealed class HotKey : IDisposable
    {
        private readonly ConfigEntry<string> path;
        private readonly ManualLogSource log;
        private readonly string name;
        private InputAction action;
        private bool logged;
        private readonly EventHandler rebind;

        public HotKey(string name, ConfigEntry<string> path, ManualLogSource log)
        {
            this.name = name; this.path = path; this.log = log;
            // Each change of the setting rebinds at once, until Dispose lets go of the setting.
            rebind = delegate { Bind(); };
            path.SettingChanged += rebind;
            Bind();
        }

        public string Path { get { return path.Value; } }
        public string Label { get { return KeyCheck.Label(path != null ? path.Value : null, false); } }
        private bool Unset { get { return KeyCheck.Empty(path != null ? path.Value : null); } }

        private void Bind()
        {
            // The old action is disabled and disposed before it is replaced.
            if (action != null) { action.Disable(); action.Dispose(); }
            action = null;
            // Resetting this makes a new binding log its match once.
            logged = false;
            if (Unset) return;
            // A path the Input System rejects leaves no action. Pressed still tries the device
            // lookup.
            try { action = new InputAction("CalviRio" + name, InputActionType.Button, path.Value); action.Enable(); }
            catch (Exception e) { log.LogWarning(name + " key binding was rejected: " + e.GetType().Name); }
        }

        // Keeps the action enabled and logs once what it matched, so a bad path
        // is visible in the log.
        public void Tick()
        {
            // Re-enables the action if something disabled it.
            if (action != null && !action.enabled) action.Enable();
            if (action != null && action.enabled && !logged)
            { logged = true; log.LogInfo(name + " key " + path.Value + " is on, matched to " + action.controls.Count + " control(s)."); }
        }

        public bool Pressed(out string via)
        {
            via = null;
            if (Unset) return false;       // "none" fires nothing AND costs nothing
            if (action != null && action.WasPressedThisFrame()) { via = "action"; return true; }
            Keyboard k = Keyboard.current;
            // The device lookup only runs on a frame where some keyboard key came down, so other
            // frames cost nothing.
            if (k == null || !k.anyKey.wasPressedThisFrame) return false;
            // The action reported nothing but a key came down: read the device
            // directly, so the hotkey is never silenced by a service gap.
            try
            {
                // The control list from FindControls is disposed after the scan.
                using (var device = InputSystem.FindControls(path.Value))
                    for (int i = 0; i < device.Count; i++)
                    {
                        var button = device[i] as UnityEngine.InputSystem.Controls.ButtonControl;
                        if (button != null && button.wasPressedThisFrame)
                        { via = "device " + device[i].device.displayName; log.LogInfo("The " + name + " action missed a press that " + via + " saw; using it."); return true; }
                    }
            }
            catch (Exception e) { log.LogWarning(name + " key lookup failed: " + e.GetType().Name); }
            return false;
        }

        public void Dispose() { path.SettingChanged -= rebind; if (action != null) { action.Disable(); action.Dispose(); } action = null; }
    }
}
