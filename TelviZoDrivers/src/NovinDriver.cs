using TelviZo.Logging;

namespace TelviZo.Drivers
{
    /// <summary>Novin PC-POS driver (PCPOS DLL — see PcPosDriver).</summary>
    public sealed class NovinDriver : PcPosDriver
    {
        /// <summary>
        /// "NOVIN" is the Psp label that prefixes every log line from the shared base.
        /// </summary>
        public NovinDriver(ILog? log, string lang) : base("NOVIN", log, lang) { }
    }
}
