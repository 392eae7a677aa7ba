using System;

namespace TelviZo.Pos
{
    /// <summary>Reachability of a terminal's device as last seen by its driver.</summary>
    public sealed class PosStatus
    {
        /// <summary>
        /// Null means unknown, as for a terminal that was never initialised.
        /// </summary>
        public bool? Online { get; set; }
        public DateTime? LastSeen { get; set; }
        public string LastError { get; set; }
    }
}
