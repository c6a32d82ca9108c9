// Stand-in for Unity's physics queries (UnityEngine.Physics, Collider, BoxCollider, CharacterController,
// Rigidbody, LayerMask, RaycastHit): a world of axis-aligned boxes with layer and ignore rules. A box's
// top face can report a tilted normal, so a slope can be described without rotated geometry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
        public static implicit operator int(LayerMask mask) { return mask.value; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        // Per-collider layer overrides: layers it always touches and layers it never touches.
        public LayerMask includeLayers, excludeLayers;

        // The world-space box the queries test against.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        // What a ray hitting the top face reports: straight up unless set to fake a slope.
        public Vector3 topNormal = Vector3.up;

        // Rotation is not applied: the box stays axis-aligned, sized by the world scale.
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(center), new Vector3(size.x * Math.Abs(s.x), size.y * Math.Abs(s.y), size.z * Math.Abs(s.z)));
            }
        }
    }

    public class CharacterController : Collider
    {
        public float height = 2f;
        public float radius = 0.5f;
        public Vector3 center;
        public float skinWidth = 0.08f;
        public float slopeLimit = 45f;

        // The box around the upright capsule, following the world scale like the capsule does.
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z)), h = Math.Max(height * Math.Abs(s.y), r * 2f);
                return new Bounds(transform.TransformPoint(center), new Vector3(r * 2f, h, r * 2f));
            }
        }
    }

    public class Rigidbody : Component
    {
        public LayerMask includeLayers, excludeLayers;
    }

    public static class Physics
    {
        public const int AllLayers = ~0;

        private static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        private static readonly bool[,] ignoredLayers = new bool[32, 32];

        internal static void Clear()
        {
            ignoredPairs.Clear();
            Array.Clear(ignoredLayers);
        }

        // Queries read the transforms directly, so there is nothing to bring up to date.
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignoredPairs.Add((collider1, collider2)); ignoredPairs.Add((collider2, collider1)); }
            else { ignoredPairs.Remove((collider1, collider2)); ignoredPairs.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) { return ignoredPairs.Contains((collider1, collider2)); }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignoredLayers[layer1, layer2] = ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return ignoredLayers[layer1, layer2]; }

        // Enabled colliders on active objects in the mask; UseGlobal hits triggers, as Unity's default does.
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            var list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)) list.Add(c);
            return list;
        }

        // Slab test against each box. A ray starting inside a box does not hit it, as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length == 0f) return hits.ToArray();
            Vector3 dir = direction / length;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int face = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (d[i] == 0f) { miss = o[i] < lo[i] || o[i] > hi[i]; continue; }
                    float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; face = i; }
                    exit = Math.Min(exit, t2);
                    miss = enter > exit;
                }
                if (miss || face < 0 || enter < 0f || enter > maxDistance) continue;
                float[] n = new float[3];
                n[face] = d[face] > 0f ? -1f : 1f;
                Vector3 normal = new Vector3(n[0], n[1], n[2]);
                if (face == 1 && n[1] > 0f && c is BoxCollider box) normal = box.topNormal;
                hits.Add(new RaycastHit { collider = c, point = origin + dir * enter, normal = normal, distance = enter });
            }
            return hits.ToArray();
        }

        // Colliders whose box comes strictly closer than radius to the segment; touching is not overlapping.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (SegmentBoxDistanceSquared(point0, point1, c.bounds) < (double)radius * radius) found.Add(c);
            return found.ToArray();
        }

        // The squared distance between a point on the segment and the box is a piecewise quadratic
        // in the segment parameter, with pieces split where the point crosses a face plane. Each
        // piece's minimum is found exactly.
        private static double SegmentBoxDistanceSquared(Vector3 p0, Vector3 p1, Bounds b)
        {
            double[] a = { p0.x, p0.y, p0.z }, d = { p1.x - p0.x, p1.y - p0.y, p1.z - p0.z };
            double[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            var cuts = new List<double> { 0.0, 1.0 };
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0.0) continue;
                foreach (double plane in new[] { lo[i], hi[i] })
                {
                    double t = (plane - a[i]) / d[i];
                    if (t > 0.0 && t < 1.0) cuts.Add(t);
                }
            }
            cuts.Sort();
            double best = double.PositiveInfinity;
            for (int k = 0; k + 1 < cuts.Count; k++)
            {
                double t0 = cuts[k], t1 = cuts[k + 1], mid = (t0 + t1) / 2.0;
                // Within a piece each axis is wholly below, inside or above the box: sum the
                // outside axes' (a + d t - plane)^2 as qa t^2 + qb t + qc and minimise it.
                double qa = 0.0, qb = 0.0;
                for (int i = 0; i < 3; i++)
                {
                    double at = a[i] + d[i] * mid;
                    double plane = at < lo[i] ? lo[i] : at > hi[i] ? hi[i] : double.NaN;
                    if (double.IsNaN(plane)) continue;
                    qa += d[i] * d[i];
                    qb += 2.0 * d[i] * (a[i] - plane);
                }
                double tm = qa > 0.0 ? Math.Clamp(-qb / (2.0 * qa), t0, t1) : t0;
                best = Math.Min(best, Math.Min(PointBoxDistanceSquared(a, d, lo, hi, tm), Math.Min(PointBoxDistanceSquared(a, d, lo, hi, t0), PointBoxDistanceSquared(a, d, lo, hi, t1))));
            }
            return best;
        }

        private static double PointBoxDistanceSquared(double[] a, double[] d, double[] lo, double[] hi, double t)
        {
            double sum = 0.0;
            for (int i = 0; i < 3; i++)
            {
                double at = a[i] + d[i] * t;
                double gap = at < lo[i] ? lo[i] - at : at > hi[i] ? at - hi[i] : 0.0;
                sum += gap * gap;
            }
            return sum;
        }
    }
}
