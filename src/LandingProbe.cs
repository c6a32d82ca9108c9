namespace CalviRio.PlanetCrafterTeleport
{
    // What TeleportSafety found under a destination, for the log when a landing is refused.
    internal sealed class LandingProbe
    {
        public float GroundY, NormalY;
        public UnityEngine.Collider Ground, Blocker;
        public string Trace = "";
    }
}
