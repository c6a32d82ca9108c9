using System;

namespace CalviRio.PlanetCrafterTeleport
{
    // One preserved places file, for the folder picker. Time is the sortable
    // stamp's; Reason is the slug back; Bytes helps a player see a big save.
    internal sealed class BackupInfo
    {
        public string Path = "";
        public string Reason = "";
        /// <summary>
        /// When also carries a same-second copy's counter as extra ticks, so sorting keeps those
        /// copies in order.
        /// </summary>
        public DateTime When;
        public long Bytes;
    }
}
