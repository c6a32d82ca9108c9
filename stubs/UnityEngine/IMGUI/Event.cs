// Stand-in for Unity's UnityEngine.Event and EventType: the event the current OnGUI pass handles.
namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown, Layout, Repaint, Used }

    public sealed class Event
    {
        // Set only while the host runs a GUI pass.
        public static Event current { get; internal set; }

        internal Event(EventType type) { this.type = type; }

        public EventType type { get; private set; }
        public int button { get; internal set; }
        public char character { get; internal set; }

        // In the current area's or scroll view's own coordinates.
        public Vector2 mousePosition => GUIUtility.ToLocal(GUIHost.Mouse);

        // A used event is seen by later controls as Used, so only the first control takes it.
        public void Use() { type = EventType.Used; }
    }
}
