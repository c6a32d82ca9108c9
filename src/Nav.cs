using System;
using System.Collections.Generic;

namespace CalviRio.PlanetCrafterTeleport
{
    // The focus navigator. Every control registers its id in the layout pass, in drawing order;
    // keys and the controller move the focus through that list, and the ring shows it.
    internal sealed class Nav
    {
        private List<string> ids = new List<string>(), building = new List<string>();
        private readonly Stack<string> saved = new Stack<string>();
        private readonly Dictionary<string, float[]> places = new Dictionary<string, float[]>(StringComparer.Ordinal);

        public string Focus { get; private set; } = "";
        // The ring shows: keys or the controller were used, not the mouse.
        public bool Visible;
        // The focus moved since the panel last scrolled it into view.
        public bool Moved;

        public void Begin() { building = new List<string>(); }
        public void Add(string id) { building.Add(id); }

        // A focus whose control is gone moves to its nearest neighbour from the last pass: the one
        // after it, else the one before.
        public void End()
        {
            List<string> old = ids;
            ids = building;
            if (ids.Count == 0 || Focus.Length == 0 || ids.Contains(Focus)) return;
            int at = old.IndexOf(Focus);
            if (at < 0) return;
            for (int i = at + 1; i < old.Count; i++) if (ids.Contains(old[i])) { Focus = old[i]; return; }
            for (int i = at - 1; i >= 0; i--) if (ids.Contains(old[i])) { Focus = old[i]; return; }
            Focus = ids[Math.Min(at, ids.Count - 1)];
        }

        public bool Is(string id) { return Focus == id; }

        public void Set(string id, bool visible)
        {
            Focus = id ?? ""; Visible = visible; Moved = true;
        }

        // 0 only shows the ring where the focus is; an unknown focus starts at the first control.
        public void Move(int step)
        {
            Visible = true; Moved = true;
            if (ids.Count == 0) return;
            int at = ids.IndexOf(Focus);
            Focus = ids[at < 0 ? 0 : Math.Max(0, Math.Min(ids.Count - 1, at + step))];
        }

        public void First() { if (ids.Count > 0) Set(ids[0], true); }
        public void Last() { if (ids.Count > 0) Set(ids[ids.Count - 1], true); }

        // A dialog takes the focus; closing it gives back the one it took.
        public void Push(string id) { saved.Push(Focus); Focus = id ?? ""; Moved = true; }
        public void Pop() { if (saved.Count > 0) { Focus = saved.Pop(); Moved = true; } }

        // Where each control of the scrolled list was drawn, in the list's own coordinates.
        public void ClearPlaces() { places.Clear(); }
        public void Place(string id, float y, float height) { places[id] = new[] { y, height }; }

        // The scroll position that keeps the focused control in view, with pad to spare.
        public float ScrollFor(float scroll, float view, float pad)
        {
            if (!places.TryGetValue(Focus, out float[] p)) return scroll;
            if (p[0] - pad < scroll) return Math.Max(0f, p[0] - pad);
            if (p[0] + p[1] + pad > scroll + view) return Math.Max(0f, p[0] + p[1] + pad - view);
            return scroll;
        }
    }
}
