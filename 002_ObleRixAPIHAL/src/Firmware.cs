using System;
using System.Collections.Generic;

namespace ObleRix.API.HAL
{
    /// <summary>
    /// Firmware class for devices.
    /// </summary>
    public class Firmware : Article
    {
        /// <summary>
        /// Version number.
        /// </summary>
        public Version Version { get; internal set; }

        /// <summary>
        /// Supported firmware versions - the value is the source firmware file name.
        /// </summary>
        public Dictionary<Version, string> AvailableFWVersions { get; internal set; }
    }
}
