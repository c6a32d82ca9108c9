using System;
using System.Collections.Generic;

namespace CalviRio.PlanetCrafterTeleport
{
    // One saved landing spot. AutoHeight on means land on the ground; off means keep
    // exactly this altitude.
    internal sealed class Place
    {
        public string Name = "";
        public float X;
        public float Y;
        public float Z;
        public bool AutoHeight;

        // A colour in the palette, or empty for the ordinary rows.
        public string Colour = "";

        public bool Fav;

        // A pin label, or empty.
        public string Pin = "";

        // A group, or empty: the top level.
        public string Group = "";

        // The teleport to this place as it was saved.
        public TeleportRequest Request
        {
            // A new request on each read, built from the current fields.
            get { return new TeleportRequest(X, Y, Z, AutoHeight, null); }
        }

        // Notes about a place.
        public string Note = "";

        /// <summary>
        /// Height is ignored: (3, y, 4) from (0, 0) gives 5.
        /// </summary>
        public float Distance2D(float x, float z)
        {
            float dx = X - x, dz = Z - z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }

    // What one world holds: saved and recent places, visited points and notes.
    internal sealed class PlanetPlaces
    {
        public readonly List<Place> Saved = new List<Place>();
        public readonly List<Place> Recent = new List<Place>();

        /// <summary>
        /// Ordinal keys: points that differ only in letter case are separate entries.
        /// </summary>
        public readonly HashSet<string> Visited = new HashSet<string>(StringComparer.Ordinal);

        // Free text about a point of the map that is not a saved place. Saved places keep
        // their notes in Place.Note.
        public readonly Dictionary<string, string> Notes = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool Empty
        {
            get { return Saved.Count == 0 && Recent.Count == 0 && Visited.Count == 0 && Notes.Count == 0; }
        }

        /// <summary>
        /// Map notes plus saved places with a non-empty Note. Notes on recent places are not
        /// counted.
        /// </summary>
        public int NoteCount
        {
            get
            {
                int n = Notes.Count;
                foreach (Place p in Saved) if (p.Note.Length > 0) n++;
                return n;
            }
        }
    }
}
