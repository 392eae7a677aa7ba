/*
 * Sets the calling thread's culture and UI culture to the given name. It does nothing for a null
 * or empty name or one .NET does not recognise.
 */
using System.Globalization;
using System.Threading;

namespace TelviZo.Drivers
{
    internal static class CultureUtil
    {
        public static void Apply(string lang)
        {
            if (string.IsNullOrEmpty(lang)) return;
            try
            {
                CultureInfo c = new CultureInfo(lang);
                Thread.CurrentThread.CurrentCulture = c;
                Thread.CurrentThread.CurrentUICulture = c;
            }
            catch (CultureNotFoundException) { }
        }
    }
}
