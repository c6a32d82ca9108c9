// Stand-in for the part of Unity that drives IMGUI: the queue of mouse and keyboard events behind
// OnGUI and the screen it draws. The host queues clicks and typing, runs one frame's GUI passes and
// reads back the labels the last repaint drew.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A label as drawn: its text (or its tooltip when it has no text) and its visible screen rectangle.
    public sealed class DrawnLabel
    {
        public string Text;
        public Rect Rect;
    }

    public static class GUIHost
    {
        private struct Queued
        {
            public EventType Type;
            public Vector2 At;
            public int Button;
            public char Character;
        }

        private static readonly List<Queued> queue = new List<Queued>();

        // The last repaint's labels, in draw order.
        public static readonly List<DrawnLabel> Labels = new List<DrawnLabel>();

        // Far from every control: where the mouse is before the first click, and where a clipping
        // view reports it while the mouse is outside the view.
        internal static readonly Vector2 Away = new Vector2(-100000f, -100000f);
        internal static Vector2 Mouse = Away;

        public static void Reset()
        {
            queue.Clear();
            Labels.Clear();
            Mouse = Away;
            Event.current = null;
            GUI.ResetState();
            GUIUtility.ResetState();
            GUILayoutUtility.ResetState();
        }

        // A press and release at a screen point (y down). The mouse stays there afterwards.
        public static void Click(float x, float y, int button)
        {
            var at = new Vector2(x, y);
            queue.Add(new Queued { Type = EventType.MouseDown, At = at, Button = button });
            queue.Add(new Queued { Type = EventType.MouseUp, At = at, Button = button });
        }

        public static void Type(string text)
        {
            foreach (char c in text ?? "") queue.Add(new Queued { Type = EventType.KeyDown, Character = c });
        }

        // Each queued event gets a layout pass and then its own pass; the frame ends with a layout
        // pass and a repaint.
        public static void RunFrame(Action onGUI)
        {
            Queued[] events = queue.ToArray();
            queue.Clear();
            foreach (Queued q in events)
            {
                if (q.Type != EventType.KeyDown) Mouse = q.At;
                Pass(new Event(EventType.Layout), onGUI);
                Pass(new Event(q.Type) { button = q.Button, character = q.Character }, onGUI);
            }
            Pass(new Event(EventType.Layout), onGUI);
            Labels.Clear();
            Pass(new Event(EventType.Repaint), onGUI);
            Event.current = null;
        }

        private static void Pass(Event e, Action onGUI)
        {
            // Read before onGUI, which may use the event and change its type.
            bool layout = e.type == EventType.Layout;
            Event.current = e;
            GUI.BeginPass();
            GUIUtility.BeginPass();
            GUILayoutUtility.BeginPass(layout);
            onGUI?.Invoke();
            if (layout) GUILayoutUtility.EndLayoutPass();
        }
    }
}
