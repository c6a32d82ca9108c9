/*
 * Finds the sector trigger boxes whose ground area covers a destination, asks each matched sector
 * to load, and reports Ready once every matched sector's scene is loaded. TryStart takes a
 * snapshot of the scene's SectorEnter and SectorExit objects and runs the first match. Rescan
 * refreshes that snapshot and matches again, adding only sectors not seen before. Sectors whose
 * scene did not exist yet when matched are remembered, and ReleaseUnused later unloads those that
 * no player is standing in.
 */
using System;
using System.Collections.Generic;
using SpaceCraft;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalviRio.PlanetCrafterTeleport
{
    // Loads only the sector area containing a saved destination, proves that area
    // is present, and releases what this request made but nobody else wanted.
    // A sector is never unloaded while a player is inside it.
    internal sealed class DestinationSectors
    {
        /// <summary>
        /// Snapshots of the scene's trigger objects; Rescan replaces them, and ReleaseUnused tests
        /// occupancy against the latest ones.
        /// </summary>
        private SectorEnter[] entries;
        private SectorExit[] exits;
        /// <summary>
        /// Widening applied to each horizontal side of a trigger box when testing the destination;
        /// it is set once in TryStart.
        /// </summary>
        private float margin;
        /// <summary>
        /// Every sector matched so far, in match order; Ready waits on all of them, and the cap of
        /// 16 counts them.
        /// </summary>
        private readonly List<Sector> sectors = new List<Sector>();
        /// <summary>
        /// Only sectors whose scene did not exist yet when matched; these alone are candidates for
        /// ReleaseUnused.
        /// </summary>
        private readonly List<Sector> requested = new List<Sector>();
        /// <summary>
        /// Keeps a sector from being matched twice, whether through both an entry and an exit box
        /// or across rescans.
        /// </summary>
        private readonly HashSet<Sector> seen = new HashSet<Sector>();

        private DestinationSectors(SectorEnter[] entries, SectorExit[] exits)
        { this.entries = entries; this.exits = exits; }

        public static bool TryStart(PlayerMainController player, TeleportRequest target,
            out DestinationSectors loading, out string reason)
        {
            reason = null;
            SectorEnter[] found = UnityEngine.Object.FindObjectsByType<SectorEnter>(FindObjectsSortMode.None);
            SectorExit[] leaving = UnityEngine.Object.FindObjectsByType<SectorExit>(FindObjectsSortMode.None);
            loading = new DestinationSectors(found, leaving);
            CharacterController body = player.GetComponent<CharacterController>();
            // The player's collider reach plus one unit, e.g. extents (0.5, 1, 0.5) give about
            // 1.22 + 1 = 2.22; without a CharacterController a fixed 3 is used.
            loading.margin = body != null ? body.bounds.extents.magnitude + 1f : 3f;
            // Any count of zero or more succeeds, so a destination under no sector still starts;
            // only the sector cap fails it.
            return loading.Add(target, out reason) >= 0;
        }

        // New scene objects may have appeared since the start; this reruns the
        // area tests against them.
        public bool Rescan(TeleportRequest target, out string reason)
        {
            entries = UnityEngine.Object.FindObjectsByType<SectorEnter>(FindObjectsSortMode.None);
            exits = UnityEngine.Object.FindObjectsByType<SectorExit>(FindObjectsSortMode.None);
            // True only when this rescan matched at least one sector that had not been matched
            // before.
            return Add(target, out reason) > 0;
        }

        private int Add(TeleportRequest target, out string reason, bool capped = true)
        {
            reason = null;
            var added = new List<Sector>();
            foreach (SectorEnter entry in entries)
            { if (entry != null) Consider(entry.sector, entry.collider, target, added); }
            foreach (SectorExit leaving in exits)
            { if (leaving != null) Consider(leaving.sector, leaving.collider, target, added); }
            // The added sectors are recorded before the cap test, so the 16 counts every sector
            // matched so far and not just this call's.
            sectors.AddRange(added);
            if (capped && sectors.Count > 16) { reason = L.T("land.tooManySectors"); return -1; }
            foreach (Sector sector in added)
            {
                Scene s = SceneManager.GetSceneByName(sector.gameObject.name);
                // A scene that is not valid yet does not exist, so this request is what brings it
                // in, and it is owed a release.
                if (!s.IsValid()) requested.Add(sector);
                if (!s.isLoaded) sector.LoadSector();
            }
            return added.Count;
        }

        private void Consider(Sector sector, Collider box, TeleportRequest target, List<Sector> added)
        {
            if (sector == null || !Holds(box, target) || !seen.Add(sector)) return;
            added.Add(sector);
        }

        private bool Holds(Collider box, TeleportRequest target)
        {
            if (box == null || !box.enabled) return false;
            Bounds area = box.bounds;
            // Bounds.Expand grows the total size, so margin * 2 widens each side by margin: a box
            // spanning x 0 to 10 with margin 3 accepts x from -3 to 13. Height is neither widened
            // nor tested.
            area.Expand(new Vector3(margin * 2f, 0f, margin * 2f));
            return target.X >= area.min.x && target.X <= area.max.x
                && target.Z >= area.min.z && target.Z <= area.max.z;
        }

        public bool Ready
        {
            get
            {
                foreach (Sector sector in sectors)
                    if (sector != null && !SceneManager.GetSceneByName(sector.gameObject.name).isLoaded) return false;
                // With nothing matched, Ready is true at once.
                return true;
            }
        }

        public void ReleaseUnused()
        {
            PlayerMainController[] occupants = UnityEngine.Object.FindObjectsByType<PlayerMainController>(FindObjectsSortMode.None);
            foreach (Sector sector in requested)
            {
                if (sector == null) continue;
                // A requested sector that is not loaded now needs no release.
                if (!SceneManager.GetSceneByName(sector.gameObject.name).isLoaded) continue;
                bool needed = false;
                foreach (SectorEnter entry in entries)
                    if (entry != null && entry.sector == sector && Occupied(entry.collider, occupants)) { needed = true; break; }
                if (!needed) foreach (SectorExit leaving in exits)
                    if (leaving != null && leaving.sector == sector && Occupied(leaving.collider, occupants)) { needed = true; break; }
                // No player is inside it; the sector owns its gameplay cleanup.
                if (!needed) sector.UnloadSector();
            }
        }

        private static bool Occupied(Collider box, PlayerMainController[] occupants)
        {
            if (box == null) return false;
            Bounds area = box.bounds;
            foreach (PlayerMainController player in occupants)
            {
                if (player == null) continue;
                CharacterController body = player.GetComponent<CharacterController>();
                // A player counts as inside when their position lies in the box or their enabled
                // character collider overlaps it, so a player standing at the edge keeps the
                // sector loaded.
                if (area.Contains(player.transform.position)
                    || (body != null && body.enabled && area.Intersects(body.bounds))) return true;
            }
            return false;
        }
    }
}
