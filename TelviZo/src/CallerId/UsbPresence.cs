using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace TelviZo.CallerId
{
    /// <summary>
    /// Which devices are plugged in right now, read from the registry's device tree:
    /// HKLM\SYSTEM\CurrentControlSet\Enum\&lt;enumerator&gt;\&lt;device&gt;\&lt;instance&gt; has a
    /// volatile Control subkey only while that device is present.
    /// </summary>
    public static class UsbPresence
    {
        private const string EnumKey = "SYSTEM\\CurrentControlSet\\Enum";

        /// <summary>The TechnoCaller's USB hardware id, matched within the present USB instance ids.</summary>
        public static readonly string[] DefaultTechnoCallerIds = { "VID_0483&PID_5750" };

        /// <summary>
        /// The present instance ids under an enumerator, as "ENUMERATOR\device\instance".
        /// False when the registry could not be read.
        /// </summary>
        public static bool TryPresentIds(string enumerator, out string[] ids)
        {
            ids = new string[0];
            try
            {
                var present = new List<string>();
                using (var root = Registry.LocalMachine.OpenSubKey(EnumKey + "\\" + enumerator))
                {
                    if (root == null) return false;
                    foreach (var deviceName in root.GetSubKeyNames())
                    {
                        using (var device = root.OpenSubKey(deviceName))
                        {
                            if (device == null) continue;
                            foreach (var instanceName in device.GetSubKeyNames())
                            {
                                using (var control = device.OpenSubKey(instanceName + "\\Control"))
                                    if (control != null)
                                        present.Add(enumerator + "\\" + deviceName + "\\" + instanceName);
                            }
                        }
                    }
                }
                ids = present.ToArray();
                return true;
            }
            catch { return false; }
        }

        /// <summary>Whether a present USB device's id contains any of the given hardware ids.</summary>
        public static bool AnyPresent(string[] ids)
        {
            if (ids == null || ids.Length == 0) return false;
            return PresentUsbIds().Any(p => ids.Any(id => p.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        public static string[] PresentUsbIds()
        {
            return TryPresentIds("USB", out var ids) ? ids : new string[0];
        }
    }
}
