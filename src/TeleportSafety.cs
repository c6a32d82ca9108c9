/*
 * Decides where a player may land for a teleport request, and explains any refusal in a text trace
 * that ends up on the returned LandingProbe. Resolve first requires an upright player with an
 * enabled CharacterController. It can optionally scan every collider to find the vertical span at
 * the target x, z, then casts one ray downward. The nearest hit that would really touch the
 * player, and is not water, becomes the ground. That ground is then checked against the slope
 * limit, passed to LandingGeometry for the pivot height, and tested with a capsule of the player's
 * scaled size for overlap.
 */
using System.Globalization;
using System.Text;
using SpaceCraft;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CalviRio.PlanetCrafterTeleport
{
    internal static class TeleportSafety
    {
        /// <summary>
        /// True for the player's own transform or anything under it, so the player's body never
        /// counts as ground or as a blocker.
        /// </summary>
        private static bool OwnCollider(PlayerMainController player, Collider collider)
        {
            return collider.transform == player.transform || collider.transform.IsChildOf(player.transform);
        }

        /// <summary>
        /// Returns false when contact can't be decided: the collider's rigidbody carries its own
        /// layer overrides, or the include and exclude masks contradict each other. Otherwise it
        /// returns true with contact set. A pair disabled by Physics.IgnoreCollision returns true
        /// with no contact.
        /// </summary>
        private static bool TryContact(CharacterController player, Collider other, out bool contact)
        {
            contact = false;
            if (Physics.GetIgnoreCollision(player, other)) return true;
            Rigidbody body = other.attachedRigidbody;
            if (body != null && (body.includeLayers.value != 0 || body.excludeLayers.value != 0)) return false;

            // One-bit masks for each layer, so each side's include and exclude masks can be tested
            // for the other's layer.
            int otherLayer = 1 << other.gameObject.layer;
            int playerLayer = 1 << player.gameObject.layer;
            bool playerForward = (player.includeLayers.value & otherLayer) != 0;
            bool playerBlock = (player.excludeLayers.value & otherLayer) != 0;
            bool otherForward = (other.includeLayers.value & playerLayer) != 0;
            bool otherBlock = (other.excludeLayers.value & playerLayer) != 0;
            // Example: the player includes the other's layer while the other excludes the player's
            // layer, so the pair is refused as ambiguous.
            if ((playerForward && (playerBlock || otherBlock)) || (otherForward && (otherBlock || playerBlock))) return false;

            // An exclude on either side wins. Otherwise an include on either side forces contact,
            // and with no overrides the global layer collision matrix decides.
            contact = !playerBlock && !otherBlock && (playerForward || otherForward || !Physics.GetIgnoreLayerCollision(player.gameObject.layer, other.gameObject.layer));
            return true;
        }

        public static bool TryResolve(PlayerMainController player, TeleportRequest request, out Vector3 destination, out string reason)
        {
            return TryResolve(player, request, out destination, out reason, out _);
        }

        /// <summary>
        /// probe.Trace is set on failure as well as success, so callers can show the diagnostics
        /// next to the localized reason.
        /// </summary>
        public static bool TryResolve(PlayerMainController player, TeleportRequest request, out Vector3 destination, out string reason, out LandingProbe probe)
        {
            StringBuilder trace = new StringBuilder();
            bool found = Resolve(player, request, out destination, out reason, out probe, trace);
            probe.Trace = trace.ToString();
            return found;
        }

        /// <summary>
        /// Trace text for a collider: its name, its root if that differs, component type, layer,
        /// scene and disabled state. A destroyed collider compares equal to null in Unity and reads
        /// "(gone)".
        /// </summary>
        private static string Where(Collider c)
        {
            if (c == null) return "(gone)";
            Transform root = c.transform.root;
            return "'" + c.name + "'" + (root != c.transform ? " under '" + root.name + "'" : "") +
                " [" + c.GetType().Name + ", layer " + c.gameObject.layer + ", scene '" + c.gameObject.scene.name + "'" + (c.enabled ? "" : ", disabled") + "]";
        }

        /// <summary>
        /// Up to two decimals in invariant culture: 3.456 gives "3.46" and 2 gives "2" in any
        /// locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// reason starts as the no-ground text, so early returns that set nothing else report it.
        /// GroundY stays NaN until ground is found.
        /// </summary>
        private static bool Resolve(PlayerMainController player, TeleportRequest request, out Vector3 destination, out string reason, out LandingProbe probe, StringBuilder trace)
        {
            probe = new LandingProbe { GroundY = float.NaN };
            destination = default(Vector3);
            reason = L.T("land.noGround");
            CharacterController controller = player.GetComponent<CharacterController>();
            // A dot of 0.99 allows about 8 degrees of tilt from world up.
            if (controller == null || !controller.enabled || Vector3.Dot(player.transform.up, Vector3.up) < 0.99f)
            {
                trace.Append(controller == null ? "no CharacterController" : !controller.enabled ? "CharacterController disabled" : "player tilted (up.y " + F(player.transform.up.y) + ")");
                reason = L.T("land.onFoot");
                return false;
            }
            trace.Append("player layer " + player.gameObject.layer + " (controller include " + controller.includeLayers.value + ", exclude " + controller.excludeLayers.value + ", at " + F(player.transform.position.x) + ", " + F(player.transform.position.y) + ", " + F(player.transform.position.z) + ")");

            // Controller sizes are scaled by the lossy scale: height by |y| and radius by the
            // larger horizontal axis. Skin width never shrinks. Example: height 2 at scale y 1.5
            // gives 3.
            Vector3 playerScale = player.transform.lossyScale;
            float height = controller.height * Mathf.Abs(playerScale.y);
            float radius = controller.radius * Mathf.Max(Mathf.Abs(playerScale.x), Mathf.Abs(playerScale.z));
            float skinWidth = controller.skinWidth * Mathf.Max(Mathf.Abs(playerScale.y), 1f);
            Vector3 centerOffset = player.transform.TransformVector(controller.center);
            // The ray runs down the controller's centre column, which may be offset from the
            // pivot.
            float x = request.X + centerOffset.x, z = request.Z + centerOffset.z;
            // Default window with height 2: the ray starts at Y+0.5 and reaches Y−13.5.
            float startY = request.Y + 0.5f, distance = height + 12f;
            if (request.AutomaticHeight)
            {
                float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
                // Automatic height merges the y ranges of the bounds of every enabled, solid,
                // non-player collider whose bounds contain x, z. No match, or a span over 20000 m,
                // fails.
                foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                {
                    if (!c.enabled || c.isTrigger || OwnCollider(player, c)) continue;
                    Bounds b = c.bounds;
                    if (x < b.min.x || x > b.max.x || z < b.min.z || z > b.max.z) continue;
                    minY = Mathf.Min(minY, b.min.y); maxY = Mathf.Max(maxY, b.max.y);
                }
                if (float.IsInfinity(minY) || float.IsInfinity(maxY) || maxY - minY > 20000f)
                {
                    trace.Append("; ~ height: no enabled solid collider spans this x, z" + (float.IsInfinity(minY) ? "" : " (" + F(minY) + " to " + F(maxY) + ")"));
                    return false;
                }
                // Example: colliders span y 10 to 40 with height 2, so the ray starts at 44,
                // travels 36 and ends at y 8.
                startY = maxY + height + 2f;
                distance = startY - minY + 2f;
            }
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(x, startY, z), Vector3.down, distance, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted to put the highest
            // surface first.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            trace.Append("; ray from y " + F(startY) + " down " + F(distance) + " m: " + hits.Length + " hit" + (hits.Length == 1 ? "" : "s"));
            RaycastHit ground = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null) { trace.Append("; (destroyed collider)"); continue; }
                string at = "; y " + F(hit.point.y) + " " + Where(hit.collider);
                if (OwnCollider(player, hit.collider)) { trace.Append(at + " = the player, passed"); continue; }
                bool contact;
                // A layer-override conflict aborts the whole resolve with that collider recorded
                // as the blocker, instead of skipping it.
                if (!TryContact(controller, hit.collider, out contact)) { trace.Append(at + " = layer overrides conflict, refused"); probe.Blocker = hit.collider; reason = L.T("land.conflicting"); return false; }
                if (!contact) { trace.Append(at + " = no contact with the player" + (Physics.GetIgnoreCollision(controller, hit.collider) ? " (IgnoreCollision)" : "") + ", passed"); continue; }
                if (hit.collider.GetComponentInParent<WaterVolume>() != null) { trace.Append(at + " = water, passed"); continue; }
                trace.Append(at + " = ground (normal y " + F(hit.normal.y) + ")");
                ground = hit; found = true; break;
            }
            if (!found) return false;
            probe.GroundY = ground.point.y; probe.NormalY = ground.normal.y; probe.Ground = ground.collider;
            // slopeLimit is clamped to 0 to 89 degrees. A limit of 45 requires a normal y of about
            // 0.707.
            float minimumNormalY = Mathf.Cos(Mathf.Clamp(controller.slopeLimit, 0f, 89f) * Mathf.Deg2Rad);
            if (ground.normal.y < minimumNormalY)
            {
                reason = L.T("land.steep");
                return false;
            }
            float pivotY;
            if (!LandingGeometry.TryPivotY(ground.point.y, ground.normal.y, height, radius, centerOffset.y, skinWidth, out pivotY))
            {
                reason = L.T("land.shape");
                return false;
            }
            // The destination keeps the request's X and Z because it is the transform position.
            // The centre offset is added back for the capsule.
            destination = new Vector3(request.X, pivotY, request.Z);
            Vector3 controllerCentre = destination + centerOffset;
            // End-sphere centres sit half the height minus the radius from the centre, so the
            // capsule spans exactly the scaled height. Example: height 2 and radius 0.5 put them
            // 0.5 above and below.
            float capsuleHalfLine = height / 2f - radius;
            Vector3 bottom = controllerCentre - Vector3.up * capsuleHalfLine;
            Vector3 top = controllerCentre + Vector3.up * capsuleHalfLine;
            // Triggers are returned by the query but skipped below. A collider whose contact is
            // undecidable counts as blocking here.
            foreach (Collider c in Physics.OverlapCapsule(bottom, top, radius, Physics.AllLayers, QueryTriggerInteraction.Collide))
            {
                bool contact;
                if (c == null || OwnCollider(player, c) || c.GetComponentInParent<WaterVolume>() != null || c.isTrigger) continue;
                if (TryContact(controller, c, out contact) && !contact) continue;
                trace.Append("; standing capsule at y " + F(destination.y) + " blocked by " + Where(c));
                probe.Blocker = c; reason = L.T("land.noRoom"); return false;
            }
            return true;
        }
    }
}
