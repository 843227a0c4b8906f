/*
 * Collects one telemetry record per video controller reported by the WMI Win32_VideoController
 * class. Each record is topped up with manufacturer and location from a device enumeration of the
 * display class, and with dedicated and shared memory sizes read from DirectX entries in the
 * registry. CollectData calls GetAllVideoAdapterInfo, which turns each WMI object into a
 * VideoAdapterInfoEx through CreateVideoAdapterInfoEx; that method calls the two lookup helpers
 * with the controller's Name and translates numeric WMI codes through the read-only tables on the
 * instance. Failures degrade step by step: the helpers fall back to zeros or empty strings, a
 * controller that cannot be built is dropped, and CollectData returns an empty list instead of
 * throwing. A non-null log must be supplied at construction, since each failure path writes to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;

using Torritix.GalveVex.Common;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.TelemetryData;

using Google.Protobuf.WellKnownTypes;

using Microsoft.Win32;

namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// VideoAdapterInfo retriever.
    /// </summary>
    public class VideoAdapterInfoRetriever : IVideoAdapterInfoRetriever
    {
        // Get SmarterWmiHelper instance.
        private readonly SmarterWmiHelper _win32VideoController = new SmarterWmiHelper("Win32_VideoController");

        // Log instance.
        private readonly IDtpLog _log;
        /// <summary>
        /// Class GUID handed to DeviceEnumeration.GetAllDevInfoForClassGuid, so that only devices
        /// of that setup class are listed when GetVideoCardDriverData looks for the adapter's
        /// manufacturer and location.
        /// </summary>
        private const string DisplayGUID = "{4d36e968-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// Shared text that CreateVideoAdapterInfoEx and CollectData log at Error level whenever a
        /// controller or the whole collection fails; the detail goes to the Debug entry chained
        /// after it. Being internal, it can be referred to by other code in the same assembly.
        /// </summary>
        internal const string CollectErrorMessage = "Failure executing the VideoAdapterDeviceInfo Telemetry Data Collection.";

        /// <summary>
        /// Dictionary to map map Availability values to their corresponding enum values.
        /// </summary>
        private readonly IReadOnlyDictionary<uint, VideoAdapterDeviceInfo.Types.VideoAvailability> AvailabilitiesDict = new Dictionary<uint, VideoAdapterDeviceInfo.Types.VideoAvailability>()
        {
            [1] = VideoAdapterDeviceInfo.Types.VideoAvailability.Other,
            [2] = VideoAdapterDeviceInfo.Types.VideoAvailability.Unknown,
            [3] = VideoAdapterDeviceInfo.Types.VideoAvailability.Running,
            [4] = VideoAdapterDeviceInfo.Types.VideoAvailability.Warning,
            [5] = VideoAdapterDeviceInfo.Types.VideoAvailability.InTest,
            [6] = VideoAdapterDeviceInfo.Types.VideoAvailability.NotApplicable,
            [7] = VideoAdapterDeviceInfo.Types.VideoAvailability.PowerOff,
            [8] = VideoAdapterDeviceInfo.Types.VideoAvailability.OffLine,
            [9] = VideoAdapterDeviceInfo.Types.VideoAvailability.OffDuty,
            [10] = VideoAdapterDeviceInfo.Types.VideoAvailability.Degraded,
            [11] = VideoAdapterDeviceInfo.Types.VideoAvailability.NotInstalled,
            [12] = VideoAdapterDeviceInfo.Types.VideoAvailability.InstallError,
            [13] = VideoAdapterDeviceInfo.Types.VideoAvailability.PowerSaveUnknown,
            [14] = VideoAdapterDeviceInfo.Types.VideoAvailability.PowerSaveLowPower,
            [15] = VideoAdapterDeviceInfo.Types.VideoAvailability.PowerSaveStandBy,
            [16] = VideoAdapterDeviceInfo.Types.VideoAvailability.PowerCycle,
            [17] = VideoAdapterDeviceInfo.Types.VideoAvailability.PowerSaveWarning,
            [18] = VideoAdapterDeviceInfo.Types.VideoAvailability.Paused,
            [19] = VideoAdapterDeviceInfo.Types.VideoAvailability.NotReady,
            [20] = VideoAdapterDeviceInfo.Types.VideoAvailability.NotConfigured,
            [21] = VideoAdapterDeviceInfo.Types.VideoAvailability.Quiesced,
        };

        /// <summary>
        /// Dictionary to map map ConfigManagerErrorCode values to their corresponding enum values.
        /// The value is used to indicate whether the device is presently configured properly.
        /// </summary>
        private readonly IReadOnlyDictionary<uint, VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode> ErrorDict = new Dictionary<uint, VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode>()
        {
            [0] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.WorkingCorrectly,
            [1] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.NotConfigured,
            [2] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DriverLoadFailure,
            [3] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DriverIsCorruptOrResourceDowngraded,
            [4] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.InConflictOrCannotIndentifyResources,
            [5] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DriverNeedsReinstallation,
            [6] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.FailedOrFailToStart,
            [7] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.FailInitializeOrTerminationError,
            [8] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.FailToLoad,
            [9] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.CannotGetRequiredInformation,
            [10] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DisabledByUserOrMaybeResourceNotSelected,
            [11] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.CannotFindEnougFreeResourcesToUse,
            [12] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.ConfigurationOrStartError,
            [13] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.CannotVerifyAllResourcesForDeviceCheckResourceSettingsOrLatestDriver,
            [14] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.RebootRequiredRestartComputer,
            [15] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.BiosOrFirmwareNotProvidedAllNecessaryResourcesForDevice,
            [16] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.IdentificationProblems,
            [17] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DriverNeedsWindowsUpdate,
            [18] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.FirewallBlockedDriverInstaller,
            [19] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.RegistryCorruption,
            [20] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DriverLoadFailureDueToUnrecognizedDigitalSignature,
            [21] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.TemporaryProblem,
            [22] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.IdentifiedAsSystemSharedWhereDeviceRequiresExclusiveAccess,
            [23] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.CannotStartTrustedBootDevice,
            [24] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DisabledByUserOrMaybeNoResourceSelectedNotConfigured,
            [25] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.ConfiguredToUseDebuggerNotFoundUponStartingComputer,
            [26] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DisabledByUserOrMaybeNoResourceSelected,
            [27] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.NoResourceSelectedResourcesMayChangedS3,
            [28] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DriversNotInstalled,
            [29] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DisabledByUserOrMaybeFirmwareNotAllowedPowerUpDevice,
            [30] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.DeviceIsCausingIRQConflict,
            [31] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.BootConfigurationNotSupportedUsingDynamicConfigurationOrInThisDeviceConfiguration,
            [33] = VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.Unknown,
        };

        /// <summary>
        /// Dictionary to map map current scan mode Identifier values to their corresponding enum values.
        /// </summary>
        private readonly IReadOnlyDictionary<uint, VideoAdapterDeviceInfo.Types.VideoScanMode> ScanModeDict = new Dictionary<uint, VideoAdapterDeviceInfo.Types.VideoScanMode>()
        {
            [1] = VideoAdapterDeviceInfo.Types.VideoScanMode.Other,
            [2] = VideoAdapterDeviceInfo.Types.VideoScanMode.Unknown,
            [3] = VideoAdapterDeviceInfo.Types.VideoScanMode.Interlaced,
            [4] = VideoAdapterDeviceInfo.Types.VideoScanMode.NonInterlaced,
        };

        /// <summary>
        /// Dictionary to map map Dither Type values to their corresponding enum values.
        /// </summary>
        private readonly IReadOnlyDictionary<uint, VideoAdapterDeviceInfo.Types.VideoDitherType> DitherTypeDict = new Dictionary<uint, VideoAdapterDeviceInfo.Types.VideoDitherType>()
        {
            [1] = VideoAdapterDeviceInfo.Types.VideoDitherType.ColorDithering,
            [2] = VideoAdapterDeviceInfo.Types.VideoDitherType.MonochromeDitheringOfANonMonochromeImage,
            [3] = VideoAdapterDeviceInfo.Types.VideoDitherType.MonochromeDitheringOfAn8BppMonochromeImage,
            [4] = VideoAdapterDeviceInfo.Types.VideoDitherType.NotAvailableToRound,
            [5] = VideoAdapterDeviceInfo.Types.VideoDitherType.Other,
            [6] = VideoAdapterDeviceInfo.Types.VideoDitherType.Unknown,
        };

        /// <summary>
        /// Dictionary to map map video architecture values to their corresponding enum values.
        /// </summary>
        private readonly IReadOnlyDictionary<uint, VideoAdapterDeviceInfo.Types.VideoArchitectureType> ArchitectureDict = new Dictionary<uint, VideoAdapterDeviceInfo.Types.VideoArchitectureType>()
        {
            [1] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.CGAColorGraphicsAdapter,
            [2] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.EGAColorGraphicsAdapter,
            [3] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.VGAColorGraphicsAdapter,
            [4] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.SVGAColorGraphicsAdapter,
            [5] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.MDA,
            [6] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.HGC,
            [7] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.MCGA,
            [8] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.WXGAColorGraphicsAdapter,
            [9] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.IBM8514ACompatible,
            [10] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.XGAColorGraphicsAdapter,
            [11] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.OtherVideoArchitecture,
            [12] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.UnknownVideoArchitecture,
            [160] = VideoAdapterDeviceInfo.Types.VideoArchitectureType.NotApplicableVideoArchitecture,
        };

        /// <summary>
        /// Dictionary to map map video memory type values to their corresponding enum values.
        /// </summary>
        private readonly IReadOnlyDictionary<uint, VideoAdapterDeviceInfo.Types.VideoMemoryModuleType> MemoryTypeDict = new Dictionary<uint, VideoAdapterDeviceInfo.Types.VideoMemoryModuleType>()
        {
            [1] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.VRAM,
            [2] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.DRAM,
            [3] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.SRAM,
            [4] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.WRAM,
            [5] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.EDORAM,
            [6] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.BurstSynchronousDRAM,
            [7] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.PipelineBurstSRAM,
            [8] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.CDRAM,
            [9] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.Synchronous3DRAM,
            [10] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.MultibankDRAM,
            [11] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.FlashMemory,
            [12] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.SynchronousDynamicRAMSDRAM,
            [13] = VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.ReRamResistorAccessTimes,
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoAdapterInfoRetriever"/> class.
        /// </summary>
        /// <param name="log">Provide log instance.</param>
        public VideoAdapterInfoRetriever(IDtpLog log)
        {
            // The log is checked here because each catch block in the class writes to it; a null
            // log would turn a logged, recoverable failure into a NullReferenceException inside a
            // handler.
            if (log is null)
            {
                // Raised as a plain Exception, so a handler that catches only
                // ArgumentNullException will not intercept it.
                throw new Exception("log instance should not be null in VideoAdapterInfoRetriever.");
            }

            _log = log;
        }

        /// <summary>
        /// Get information about a Video Adapter.
        /// </summary>
        private Tuple<ulong, ulong> GetDisplayMemoryInformation(string deviceName)
        {
            // Both sizes start at zero, which is also what the caller receives when no registry
            // entry matches the name or reading fails.
            ulong dedicatedMemory = 0;
            ulong shareMemory = 0;
            // Any failure while reading ends in the catch below, keeping whatever values were set
            // so far. This covers the DirectX key being absent so that OpenSubKey yields null, a
            // missing value, or text that ulong.Parse rejects.
            try
            {
                // get the display memory infomation through the registry.
                using (RegistryKey directXKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX\"))
                {
                    // Walks the subkeys by position from 0 up to SubKeyCount; the loop ends either
                    // when every subkey has been checked or at the break on the first match.
                    int index = 0;
                    while (index != directXKey.SubKeyCount)
                    {
                        // Each adapter subkey is opened by the name at the current index and
                        // disposed at the end of the using block, before the next one is opened.
                        using (RegistryKey adapterKey = directXKey.OpenSubKey(directXKey.GetSubKeyNames()[index]))
                        {
                            // The Description value must equal deviceName exactly under ordinal,
                            // case-sensitive string comparison; subkeys without a Description are
                            // passed over.
                            if (adapterKey.GetValue("Description") != null && deviceName == adapterKey.GetValue("Description").ToString())
                            {
                                // Values are parsed from their string form, so a registry number
                                // of 2147483648 gives 2147483648 bytes. If this parse succeeds and
                                // the next one throws, the result keeps the dedicated size with
                                // shared memory still zero.
                                dedicatedMemory = ulong.Parse(adapterKey.GetValue("DedicatedVideoMemory").ToString());
                                shareMemory = ulong.Parse(adapterKey.GetValue("SharedSystemMemory").ToString());
                                // Leaving at the first match means a later subkey with the same
                                // description is never read.
                                break;
                            }

                            // Only reached for non-matching subkeys, because a match breaks out of
                            // the loop before the increment.
                            index++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Debug only, since the adapter record can still be built with zero
                // memory figures.
                _log.Debug(ex, "GetDisplayMemoryInformation: An exception occurred getting Video Adapter Memory Information.");
            }

            // Item1 is dedicated memory and Item2 shared memory; the caller deconstructs them in
            // that order.
            return new Tuple<ulong, ulong>(dedicatedMemory, shareMemory);
        }

        /// <summary>
        /// Get information about a Video Adapter.
        /// </summary>
        private Tuple<string, string> GetVideoCardDriverData(string deviceName)
        {
            // Returns the manufacturer and location of the first enumerated display device whose
            // Name or Description equals deviceName. When nothing matches or enumeration fails, it
            // returns a pair of empty strings instead.
            try
            {
                // get the driver infomation through device enumeration.
                List<DeviceEnumeration.DeviceInformation> deviceInformation = new List<DeviceEnumeration.DeviceInformation>();
                // The enumeration fills the list passed in rather than returning one.
                DeviceEnumeration.GetAllDevInfoForClassGuid(DisplayGUID, deviceInformation);
                // An empty result is turned into an exception so that it takes the same logged
                // path as any other enumeration failure.
                if (deviceInformation?.Count == 0 || deviceInformation == null)
                {
                    throw new NotSupportedException("Unknown error during device enumration for Diplay Class");
                }

                foreach (DeviceEnumeration.DeviceInformation info in deviceInformation)
                {
                    // A device matches on either its Name or its Description, and the first match
                    // in enumeration order wins, so duplicate names resolve to whichever device is
                    // listed first.
                    if (info.Name == deviceName || info.Description == deviceName)
                    {
                        // Item1 is the manufacturer and Item2 the location, deconstructed in that
                        // order by CreateVideoAdapterInfoEx.
                        return new Tuple<string, string>(info.Manufacturer, info.Location);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "GetVideoCardDriverData: An exception occurred getting Video Adapter Driver Data.");
            }

            // Reached both after a logged failure and when no device matched, so the caller cannot
            // tell these two cases apart.
            return new Tuple<string, string>(string.Empty, string.Empty);
        }

        /// <summary>
        /// Builds one VideoAdapterInfoEx from a single WMI controller object, or returns null when
        /// the object has no DeviceId or any step throws. GetAllVideoAdapterInfo drops null
        /// results, so one bad controller does not stop the others.
        /// </summary>
        private VideoAdapterInfoEx CreateVideoAdapterInfoEx(ManagementObject m)
        {
            try
            {
                // Get the device ID.
                string deviceID = m.GetValueOrDefault("DeviceId", string.Empty);
                // Without a DeviceId the controller is not reported; an empty or missing value
                // stops here, before the registry and device-enumeration lookups run.
                if (string.IsNullOrEmpty(deviceID))
                {
                    // Logs the shared failure message at Error level plus a Debug detail, after
                    // which the controller is skipped.
                    _log.Error(CollectErrorMessage).Debug("Somehow the instanceGuid of this video controller is empty or null, cannot proceed.");
                    return null;
                }

                // Convert driver date.
                DateTime driverDate = m.GetValueOrDefault("DriverDate", string.Empty).ConvertToUtcDateTime();

                // Get device name.
                string deviceName = m.GetValueOrDefault("Name", string.Empty);

                // Get the instanceId from DeviceInstanceId or PnpDeviceInstanceId.
                string deviceInstanceId = m.GetValueOrDefault("DeviceInstanceId", string.Empty);
                // A whitespace-only DeviceInstanceId counts as absent. For example, a blank
                // DeviceInstanceId with PNPDeviceId "ABC" yields "ABC", which is then used both as
                // DeviceInstanceId and inside InstanceId.
                deviceInstanceId = !string.IsNullOrWhiteSpace(deviceInstanceId) ? deviceInstanceId : m.GetValueOrDefault("PNPDeviceId", string.Empty);

                // Both helper lookups are keyed by the WMI Name, not by Caption or DeviceId, so
                // they only find data when the device enumeration and the registry use the same
                // adapter name.
                var (manufacturer, location) = GetVideoCardDriverData(deviceName);

                // Memory sizes come from the registry; AdapterRAM is stored separately below as a
                // 32-bit value.
                var (dedicatedMemory, shareMemory) = GetDisplayMemoryInformation(deviceName);

                // InstanceId is "VideoAdapter_" followed by the instance id chosen above, so "ABC"
                // gives "VideoAdapter_ABC", and if both WMI ids are empty it is just the prefix.
                // CollectionTime records when this object was built, in UTC.
                VideoAdapterInfoEx videoAdapterInfoEx = new VideoAdapterInfoEx()
                {
                    InstanceId = "VideoAdapter_" + deviceInstanceId,
                    CollectionTime = DateTimeOffset.UtcNow,
                };

                // Every enum lookup below falls back when the WMI code is missing or absent from
                // its table; for example an Availability of 0 or 22 becomes Unknown. Memory type
                // falls back to DRAM rather than to an unknown value, which its enum lacks, and
                // ConfigManagerErrorCode 32 is not in its table, so it reports Unknown.
                VideoAdapterDeviceInfo videoAdapterDevice = new VideoAdapterDeviceInfo
                {
                    AdapterCompatibility = m.GetValueOrDefault("AdapterCompatibility", string.Empty),
                    AdapterDACType = m.GetValueOrDefault("AdapterDACType", string.Empty),
                    AdapterRAMInBytes = m.GetValueOrDefault("AdapterRAM", default(uint)),
                    Availability = AvailabilitiesDict.TryGetValue(m.GetValueOrDefault("Availability", default(uint)), out VideoAdapterDeviceInfo.Types.VideoAvailability availability) ? availability : VideoAdapterDeviceInfo.Types.VideoAvailability.Unknown,
                    Name = m.GetValueOrDefault("Caption", string.Empty),
                    ConfigManagerErrorCode = ErrorDict.TryGetValue(m.GetValueOrDefault("ConfigManagerErrorCode", default(uint)), out VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode configManagerErrorCode) ? configManagerErrorCode : VideoAdapterDeviceInfo.Types.VideoConfigManagerErrorCode.Unknown,
                    CurrentBitsPerPixel = m.GetValueOrDefault("CurrentBitsPerPixel", default(uint)),
                    CurrentRefreshRateInHertz = m.GetValueOrDefault("CurrentRefreshRate", default(uint)),
                    CurrentHorizontalResolutionInPixels = m.GetValueOrDefault("CurrentHorizontalResolution", default(uint)),
                    CurrentNumberOfColors = m.GetValueOrDefault("CurrentNumberOfColors", default(ulong)),
                    CurrentScanMode = ScanModeDict.TryGetValue(m.GetValueOrDefault("CurrentScanMode", default(uint)), out VideoAdapterDeviceInfo.Types.VideoScanMode scanMode) ? scanMode : VideoAdapterDeviceInfo.Types.VideoScanMode.Unknown,
                    CurrentVerticalResolutionInPixels = m.GetValueOrDefault("CurrentVerticalResolution", default(uint)),
                    Description = "Video Card",
                    DeviceID = deviceID,
                    DitherType = DitherTypeDict.TryGetValue(m.GetValueOrDefault("DitherType", default(uint)), out VideoAdapterDeviceInfo.Types.VideoDitherType ditherType) ? ditherType : VideoAdapterDeviceInfo.Types.VideoDitherType.Unknown,
                    DriverDate = driverDate == default ? null : Timestamp.FromDateTime(driverDate),
                    DriverVersion = m.GetValueOrDefault("DriverVersion", string.Empty),
                    InfFilename = m.GetValueOrDefault("InfFilename", string.Empty),
                    InfSection = m.GetValueOrDefault("InfSection", string.Empty),
                    InstalledDisplayDrivers = m.GetValueOrDefault("InstalledDisplayDrivers", string.Empty),
                    MaxRefreshRateInHertz = m.GetValueOrDefault("MaxRefreshRate", default(uint)),
                    MinRefreshRateInHertz = m.GetValueOrDefault("MinRefreshRate", default(uint)),
                    Monochrome = m.GetValueOrDefault("Monochrome", false),
                    DeviceInstanceId = deviceInstanceId,
                    Status = m.GetValueOrDefault("Status", string.Empty),
                    VideoArchitecture = ArchitectureDict.TryGetValue(m.GetValueOrDefault("VideoArchitecture", default(uint)), out VideoAdapterDeviceInfo.Types.VideoArchitectureType videoArchitecture) ? videoArchitecture : VideoAdapterDeviceInfo.Types.VideoArchitectureType.UnknownVideoArchitecture,
                    VideoMemoryType = MemoryTypeDict.TryGetValue(m.GetValueOrDefault("VideoMemoryType", default(uint)), out VideoAdapterDeviceInfo.Types.VideoMemoryModuleType memoryType) ? memoryType : VideoAdapterDeviceInfo.Types.VideoMemoryModuleType.DRAM,
                    VideoModeDescription = m.GetValueOrDefault("VideoModeDescription", string.Empty),
                    VideoProcessor = m.GetValueOrDefault("VideoProcessor", string.Empty),

                    // Get information from other ways.
                    Manufacturer = manufacturer,
                    Location = location,
                    DedicatedVideoMemoryInBytes = dedicatedMemory,
                    SharedAdapterMemoryInBytes = shareMemory,
                };

                // The capability tag is added after the initializer because Capability is a
                // collection property filled through Add, not assigned.
                videoAdapterDevice.Capability.Add("VideoAdapter");

                // Info is attached only after every field is set, so the returned object is either
                // complete or not returned at all.
                videoAdapterInfoEx.Info = videoAdapterDevice;
                return videoAdapterInfoEx;
            }
            catch (Exception ex)
            {
                // Any exception thrown while reading or converting a field is logged here at Error
                // level, with the detail at Debug.
                _log.Error(CollectErrorMessage).Debug(ex, "CreateVideoAdapterInfoEx: An exception occurred while creating VideoAdapterInfoEx.");
                // Null tells GetAllVideoAdapterInfo to skip this controller.
                return null;
            }
        }

        /// <summary>
        /// Get All Video Adapter Information.
        /// </summary>
        /// <returns>Video Adapter List Information.</returns>
        public List<VideoAdapterInfoEx> GetAllVideoAdapterInfo()
        {
            using DisposableEnumerable<ManagementObject> controllers = _win32VideoController.Get();
            // A null result from the WMI helper is treated as a query failure and thrown; this
            // method has no catch, so the exception is handled in CollectData.
            if (controllers == null)
            {
                throw new NotSupportedException("Unknown error during WMI query, class: Win32_VideoController");
            }

            // Capacity is the controller count; controllers that are skipped leave the list
            // shorter than that.
            List<VideoAdapterInfoEx> videoAdapterInfoList = new List<VideoAdapterInfoEx>(controllers.Count());

            foreach (ManagementObject m in controllers)
            {
                // Each ManagementObject is disposed right after it is converted, while the outer
                // using disposes the collection when the method returns.
                using (m)
                {
                    VideoAdapterInfoEx videoAdapterInfoEx = CreateVideoAdapterInfoEx(m);
                    // Null comes back for controllers without a DeviceId or whose conversion
                    // threw; they are left out rather than failing the whole list.
                    if (videoAdapterInfoEx == null)
                    {
                        continue;
                    }
                    videoAdapterInfoList.Add(videoAdapterInfoEx);
                }
            }

            // May be empty if no controller could be converted.
            return videoAdapterInfoList;
        }

        /// <summary>
        /// Collect Video Adapter Info Data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Video Adapter List Information.</returns>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            // Wraps the whole collection so that any failure, including a WMI query error or
            // cancellation, returns an empty list instead of propagating.
            try
            {
                // Cancellation is checked once, before the WMI query, so a request arriving later
                // does not interrupt the loop. The OperationCanceledException thrown here is
                // caught below like any other exception and gives an empty list.
                cancellationToken.ThrowIfCancellationRequested();
                List<VideoAdapterInfoEx> videoAdapterList = GetAllVideoAdapterInfo();
                // No adapters gives an empty result directly, without creating any metadata.
                if (videoAdapterList == null || videoAdapterList.Count == 0)
                {
                    return new List<CommodityDataCommonFormat>();
                }

                // One common-format entry is produced per adapter, so the output has the same
                // length and order as videoAdapterList.
                List<CommodityDataCommonFormat> videoAdapterDataList = new List<CommodityDataCommonFormat>(videoAdapterList.Count);
                foreach (VideoAdapterInfoEx videoAdapterInfoEx in videoAdapterList)
                {
                    // Each entry wraps the adapter's Info and InstanceId with the metadata of a
                    // freshly created VideoAdapterDiagnosticResult.
                    CommodityDataCommonFormat videoAdapterData = CommodityDataCommonFormat.GetCommonType<VideoAdapterDeviceInfo>(new VideoAdapterDiagnosticResult().Metadata, videoAdapterInfoEx.Info, videoAdapterInfoEx.InstanceId, true);
                    videoAdapterDataList.Add(videoAdapterData);
                }

                return videoAdapterDataList;
            }
            catch (Exception ex)
            {
                // The method name is passed as the Debug text, so the log shows where the
                // exception arose beside the shared error message.
                _log.Error(CollectErrorMessage).Debug(ex, nameof(CollectData));
                // Partial results are discarded: if converting one entry throws, none of the
                // entries already converted are returned.
                return new List<CommodityDataCommonFormat>();
            }
        }
    }
}
