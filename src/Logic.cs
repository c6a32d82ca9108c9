using System;
using System.Collections.Generic;

namespace CalviRio.PlanetCrafterTeleport
{
    // What one import did: counts, and the names that were skipped or found no room.
    internal sealed class ImportResult
    {
        public int Added;
        public int Skipped;
        public readonly Dictionary<string, int> AddedByWorld = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<string> SkippedNames = new List<string>();
        public readonly List<string> NoRoomNames = new List<string>();
    }

    // Where the last teleport came from, so the player can go back.
    internal sealed class BackSpot
    {
        public float X;
        public float Y;
        public float Z;
        public string World = "";
        public string Name = "";

        // Going back keeps the exact altitude.
        public TeleportRequest Request
        {
            // Always exact altitude, unlike Place, which may land on the ground.
            get { return new TeleportRequest(X, Y, Z, false, null); }
        }
    }

    // What one removal took out, so a misclick can be undone.
    internal sealed class Removed
    {
        public Place Place;
        /// <summary>
        /// Chooses which list Index points into, Recent or Saved, when the place is put back.
        /// </summary>
        public bool Recent;
        public int Index;
        public string World = "";
    }

    // One save, seen whole: the places of every world and the back spot.
    internal sealed class SaveData
    {
        /// <summary>
        /// World names are matched case-sensitively.
        /// </summary>
        public readonly Dictionary<string, PlanetPlaces> Planets = new Dictionary<string, PlanetPlaces>(StringComparer.Ordinal);

        public uint Seed;
        public BackSpot Back;

        public bool Empty
        {
            get
            {
                // A back spot alone keeps the save from being empty. Seed is never considered.
                if (Back != null) return false;
                foreach (PlanetPlaces p in Planets.Values) if (!p.Empty) return false;
                return true;
            }
        }
    }
}
