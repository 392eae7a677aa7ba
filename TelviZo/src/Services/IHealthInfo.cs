using System.Collections.Generic;

namespace TelviZo.Services
{
    /// <summary>Surfaces which device drivers loaded or failed to, for health checks.</summary>
    public interface IHealthInfo
    {
        /// <summary>
        /// Names of drivers that loaded, kept apart from those that failed so health checks can
        /// report both.
        /// </summary>
        IReadOnlyList<string> LoadedDrivers { get; }
        IReadOnlyList<string> FailedDrivers { get; }
    }
}
