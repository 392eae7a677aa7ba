/*
 * Plain data entry describing a caller-id device, its line numbers and connection state.
 */
namespace TelviZo.CallerId
{
    // A caller-id device entry.
    public sealed class CallerIdDevice
    {
        public int deviceId { get; set; }
        public int[] lines { get; set; }
        public bool connected { get; set; }
        public string type { get; set; }
    }
}
