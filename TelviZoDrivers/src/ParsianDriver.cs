using TelviZo.Logging;

namespace TelviZo.Drivers
{
    /// <summary>Parsian PC-POS driver (PCPOS DLL — see PcPosDriver).</summary>
    public sealed class ParsianDriver : PcPosDriver
    {
        /// <summary>
        /// "PARSIAN" is the Psp label that prefixes every log line from the shared base.
        /// </summary>
        public ParsianDriver(ILog? log, string lang) : base("PARSIAN", log, lang) { }
    }
}
