// Stand-in for Unity's player loop and its small static services (UnityEngine.Time, Application,
// Screen, SystemInfo, Cursor, Coroutine, WaitForSecondsRealtime). EngineHost is the host's handle:
// it resets the engine and runs one frame at a time on a fixed 1/60 s clock, so runs repeat exactly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class EngineHost
    {
        private const float FrameSeconds = 1f / 60f;

        // Every printed line: logs, opened addresses, sounds, uncaught exceptions.
        public static Action<string> Output = Console.WriteLine;

        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void Reset(int screenWidth, int screenHeight)
        {
            // Objects of the previous run count as destroyed, as after a scene change.
            foreach (Object o in Object.Live) o.destroyed = true;
            Object.Live.Clear();
            coroutines.Clear();
            Time.frameCount = 0;
            Time.realtimeSinceStartup = Time.unscaledDeltaTime = Time.deltaTime = 0f;
            Screen.width = screenWidth;
            Screen.height = screenHeight;
            Application.isFocused = true;
            Application.persistentDataPath = "";
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SceneManagement.SceneManager.Clear();
            Physics.Clear();
            GUIHost.Reset();
            InputSystem.InputHost.Reset();
            SpaceCraft.Managers.Clear();
        }

        public static void Frame()
        {
            Time.frameCount++;
            // Counted from the frame number rather than summed, so the clock does not drift.
            Time.realtimeSinceStartup = Time.frameCount * FrameSeconds;
            Time.unscaledDeltaTime = Time.deltaTime = FrameSeconds;
            InputSystem.InputHost.BeginFrame();

            List<MonoBehaviour> behaviours = Behaviours();
            foreach (MonoBehaviour b in behaviours)
                if (b.Running && !b.started) { b.started = true; b.Send("Start"); }
            foreach (MonoBehaviour b in behaviours)
                if (b.Running && b.started) b.Send("Update");

            foreach (Coroutine c in coroutines.ToArray())
                if (!c.done && c.Ready()) c.Step();
            coroutines.RemoveAll(c => c.done);

            GUIHost.RunFrame(() =>
            {
                foreach (MonoBehaviour b in Behaviours())
                    if (b.Running && b.Has("OnGUI")) b.Send("OnGUI");
            });
            InputSystem.InputHost.EndFrame();
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Object.Live)
                if (o is MonoBehaviour b) list.Add(b);
            return list;
        }

        // Runs a new coroutine up to its first yield at once, as StartCoroutine does.
        internal static void Start(Coroutine c)
        {
            c.Step();
            if (!c.done) coroutines.Add(c);
        }

        internal static void Report(Exception e)
        {
            Output("[Exception] " + e.GetType().Name + ": " + e.Message);
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private object waitFor;     // what the last yield returned
        private int yieldedFrame;
        private float yieldedAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        internal bool Ready()
        {
            // A destroyed or deactivated behaviour's coroutines stop for good.
            if (owner == null || owner.go == null || !owner.go.activeInHierarchy) { done = true; return false; }
            if (waitFor is Coroutine inner) return inner.done;
            if (Time.frameCount <= yieldedFrame) return false;
            if (waitFor is WaitForSecondsRealtime wait) return Time.realtimeSinceStartup >= yieldedAt + wait.seconds;
            return true;
        }

        internal void Step()
        {
            try
            {
                if (!routine.MoveNext()) { done = true; return; }
            }
            catch (Exception e)
            {
                done = true;
                EngineHost.Report(e);
                return;
            }
            waitFor = routine.Current;
            yieldedFrame = Time.frameCount;
            yieldedAt = Time.realtimeSinceStartup;
            // A yielded routine runs as a coroutine of its own, and this one waits for it.
            if (waitFor is IEnumerator nested) waitFor = owner.StartCoroutine(nested);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        // Where the game keeps its saves; the host points it at a folder.
        public static string persistentDataPath { get; set; } = "";
        public static string version => "stand-in";
        public static string unityVersion => "stand-in";

        // No browser here: the address is printed instead.
        public static void OpenURL(string url) { EngineHost.Output("[open] " + url); }
    }

    public static class Screen
    {
        public static int width { get; internal set; }
        public static int height { get; internal set; }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
