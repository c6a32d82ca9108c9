/*
 * Picks the game's distance-disabled objects that would be switched on at a destination and turns
 * on those that are now off. It remembers them so that Undo can turn them off again, or Keep can
 * leave them on. FarSwitches reads the game's registry of such components through reflection and
 * wraps each live one as an IFarSwitch. Each wrapper captures the object's position, and whether
 * its network group is active, at the moment it is wrapped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SpaceCraft;
using UnityEngine;

namespace CalviRio.PlanetCrafterTeleport
{
    // Switches on the self-disabling objects that will be in reach at a
    // destination, so a check there sees them, and can switch them off again.
    // Objects whose root is inactive are left wholly alone.
    internal sealed class DestinationWake
    {
        private readonly List<IFarSwitch> woken = new List<IFarSwitch>();
        public int Count { get { return woken.Count; } }

        public static bool WillBeOn(IFarSwitch s, TeleportRequest at)
        {
            if (s == null || !s.RootActive) return false;
            // Inside when the squared distance is at most Reach squared: a switch 3 and 4 units
            // away horizontally with Reach 5 gives 9 + 16 = 25 and counts.
            double dx = s.X - at.X, dz = s.Z - at.Z;
            double d2 = dx * dx + dz * dz;
            // With AutomaticHeight the destination's height is not yet fixed, so only the
            // horizontal distance is used.
            if (!at.AutomaticHeight) { double dy = s.Y - at.Y; d2 += dy * dy; }
            return d2 <= (double)s.Reach * (double)s.Reach;
        }

        public int Wake(IEnumerable<IFarSwitch> all, TeleportRequest at)
        {
            if (all == null) return 0;
            // Iterates a copy of the sequence, so the source can change while objects are being
            // switched on.
            foreach (IFarSwitch s in new List<IFarSwitch>(all))
            {
                // Objects already on are not recorded, so Undo never switches off anything that
                // Wake did not turn on.
                if (s == null || s.ActiveSelf || !WillBeOn(s, at)) continue;
                s.SetActive(true);
                woken.Add(s);
            }
            return woken.Count;
        }

        public int Undo(Action<string> log = null)
        {
            int n = 0;
            foreach (IFarSwitch s in woken)
            {
                try { s.SetActive(false); n++; }
                catch (Exception e) { if (log != null) log("A floor switched on for the check could not be switched off: " + e.GetType().Name); }
            }
            // The list is emptied even when some switches failed, so a second Undo does nothing.
            woken.Clear();
            return n;
        }

        /// <summary>
        /// Forgets the woken objects without switching them off, so they stay on and a later Undo
        /// leaves them alone.
        /// </summary>
        public void Keep() { woken.Clear(); }
    }

    internal interface IFarSwitch
    {
        bool ActiveSelf { get; }
        void SetActive(bool on);
        float X { get; }
        float Y { get; }
        float Z { get; }
        float Reach { get; }
        bool RootActive { get; }
    }

    // The game's own registry of its self-disabling components. A change of
    // this private name reads as nothing registered, which wakes nothing.
    internal static class FarSwitches
    {
        private static readonly FieldInfo Registered = typeof(GlobalCoroutineUpdater<
            PerformancerDisableIfFarAway, PerformancersManager>).GetField("_components",
            BindingFlags.NonPublic | BindingFlags.Static);

        public static bool Available { get { return Registered != null; } }

        public static List<IFarSwitch> Now()
        {
            var views = new List<IFarSwitch>();
            if (Registered == null) return views;
            System.Collections.IEnumerable arms = Registered.GetValue(null) as System.Collections.IEnumerable;
            if (arms == null) return views;
            foreach (object o in arms)
            {
                PerformancerDisableIfFarAway c = o as PerformancerDisableIfFarAway;
                // The cast to object tests the reference itself; the second test uses Unity's
                // comparison, which also skips destroyed components.
                if ((object)c != null && c != null) views.Add(new Switch(c));
            }
            return views;
        }

        private sealed class Switch : IFarSwitch
        {
            private readonly PerformancerDisableIfFarAway c;
            private readonly Vector3 at;
            private readonly bool rootActive;
            public Switch(PerformancerDisableIfFarAway c)
            {
                // The position is read once here, so WillBeOn sees where the object stood when Now
                // was called.
                this.c = c; at = c.transform.position;
                GroupNetworkBase g = c.GetComponentInParent<GroupNetworkBase>(true);
                // The parent search includes inactive objects; with no network group above it, the
                // root counts as active.
                rootActive = g == null || g.gameObject.activeInHierarchy;
            }
            public bool ActiveSelf { get { return c != null && c.gameObject.activeSelf; } }
            public void SetActive(bool on) { if (c != null) c.gameObject.SetActive(on); }
            public float X { get { return at.x; } }
            public float Y { get { return at.y; } }
            public float Z { get { return at.z; } }
            /// <summary>
            /// A component that is gone reaches nowhere, so it is never judged in range.
            /// </summary>
            public float Reach { get { return c != null ? c.disableIfPlayerIsFarerThan : 0f; } }
            public bool RootActive { get { return rootActive; } }
        }
    }
}
