using System;
using Torritix.GalveVex.TelemetryData;

namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// Pairs one adapter's device info with its instance id and the moment it was collected, so
    /// repeated samples can be told apart and ordered.
    /// </summary>
    public class VideoAdapterInfoEx
    {
        /// <summary>
        /// Video adapter InstanceId
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// Collection time
        /// </summary>
        public DateTimeOffset CollectionTime { get; set; }

        /// <summary>
        /// Video adapter info
        /// </summary>
        public VideoAdapterDeviceInfo Info { get; set; }
    }
}
