/*
 * Data holders for exporting and importing places. ExportFile bundles a PlaceStore and settings
 * with fixed format, game and schema identifiers. ImportPlan sorts incoming places, keyed by
 * string, into additions, duplicates, conflicts and ones with no room, plus counters for a
 * summary.
 */
using System.Collections.Generic;

namespace CalviRio.PlanetCrafterTeleport
{
    internal sealed class ExportFile
    {
        public const string Format = "calvirio-teleport-export";
        public const string Game = "planet-crafter";
        public const int Schema = 1;
        public PlaceStore Store;
        public Dictionary<string, string> Settings;
        /// <summary>
        /// Reads straight from Store, so Store must be assigned before Saves is used.
        /// </summary>
        public List<string> Saves { get { return Store.SaveNames; } }
        public string Mod = "", Made = "";
    }

    internal sealed class ImportPlan
    {
        internal SaveData Source;
        public string SourceSave = "", DestSave = "";
        public readonly List<string> SourceWorlds = new List<string>();
        public readonly List<KeyValuePair<string, Place>> Additions = new List<KeyValuePair<string, Place>>();
        public readonly List<KeyValuePair<string, Place>> Duplicates = new List<KeyValuePair<string, Place>>();
        public readonly List<ImportConflict> Conflicts = new List<ImportConflict>();
        public readonly List<KeyValuePair<string, Place>> NoRoom = new List<KeyValuePair<string, Place>>();
        public int NewFound, NewFavs, NewNotes, TheirPlaces, TheirFound;
        public bool DestHasData;
    }

    /// <summary>
    /// Holds the local and the incoming Place for one conflict, alongside a world and a name.
    /// </summary>
    internal sealed class ImportConflict { public Place Yours, Theirs; public string World = "", Name = ""; }
}
