/*
 * Holds the plain values one tree row is built from, with no behaviour of its own; Cat starts at
 * -1, while Group and Text start empty rather than null.
 */
using UnityEngine;

namespace CalviRio.PlanetCrafterTeleport
{
    // One row of the tree, as data.
    internal sealed class TreeRow
    {
        public RowKind      Kind;
        public int          Depth;
        public Poi          Poi;
        public int          Count, Visited;
        public int          Left;
        public bool         Open;
        public bool         On;
        public bool         InFound;
        public string       Group = "";
        public int          Cat = -1;
        public string       Text = "";
    }
}
