/*
 * Checks CollectData, which turns each Win32_VideoController instance of the test machine into a
 * telemetry record keyed by PnP id. The WMI codes are mapped to the VideoAdapterDeviceInfo enums,
 * Manufacturer and Location come from the display-class device, and memory sizes come from the
 * DirectX registry key. Each record's data is parsed back from JSON to compare fields.
 */
using System.Linq;
using System.Threading;
using Google.Protobuf;
using Torritix.GalveVex.Client.Framework.Common.Interfaces;
using Torritix.GalveVex.TelemetryData;
using Xunit;
using static Torritix.GalveVex.TelemetryData.VideoAdapterDeviceInfo.Types;

namespace Torritix.GalveVex.Plugins.Tests
{
    public class TelemetryTests
    {
        [Fact]
        public void CollectData_GivesOneRecordPerAdapter_WithMappedWmiDevicesAndDirectX()
        {
            new TestMachine()
                .Adapter("Telemetry GPU A", @"PCI\VEN_10DE&DEV_0001", "Availability=3\nConfigManagerErrorCode=0\nCurrentScanMode=4\nVideoArchitecture=5\nVideoMemoryType=3\nAdapterRAM=1073741824\nDriverDate=20240115103000.000000+060\nMonochrome=FALSE")
                .Adapter("Telemetry GPU B", @"PCI\VEN_1002&DEV_0002", "Availability=22\nConfigManagerErrorCode=28\nVideoMemoryType=99");
            // Only GPU A gets a DirectX key, so B's memory sizes are expected to stay zero.
            TestMachine.DirectX("Telemetry GPU A", 4294967296, 8589934592);

            var records = new VideoAdapterDiagnostic(new Agent()).CollectData(CancellationToken.None);

            Assert.Equal(new[] { @"VideoAdapter_PCI\VEN_10DE&DEV_0001", @"VideoAdapter_PCI\VEN_1002&DEV_0002" }, records.Select(r => r.InstanceId));
            var a = JsonParser.Default.Parse<VideoAdapterDeviceInfo>(records[0].Data);
            var b = JsonParser.Default.Parse<VideoAdapterDeviceInfo>(records[1].Data);
            // GPU A's raw WMI numbers are expected to map to these named values; B omits
            // CurrentScanMode and VideoArchitecture, which come back as their unknown values.
            Assert.Equal((VideoAvailability.Running, VideoConfigManagerErrorCode.WorkingCorrectly, VideoScanMode.NonInterlaced, VideoArchitectureType.MDA, VideoMemoryModuleType.SRAM),
                (a.Availability, a.ConfigManagerErrorCode, a.CurrentScanMode, a.VideoArchitecture, a.VideoMemoryType));
            Assert.Equal((VideoAvailability.Unknown, VideoConfigManagerErrorCode.DriversNotInstalled, VideoScanMode.Unknown, VideoArchitectureType.UnknownVideoArchitecture, VideoMemoryModuleType.DRAM),
                (b.Availability, b.ConfigManagerErrorCode, b.CurrentScanMode, b.VideoArchitecture, b.VideoMemoryType));
            // The DriverDate offset +060 is in minutes, so the local time 10:30 becomes 09:30 in
            // UTC.
            Assert.Equal("2024-01-15T09:30:00Z", a.DriverDate.ToString().Trim('"'));
            // AdapterRAM is kept as an unsigned 32-bit byte count; 1073741824 is 1 GiB.
            Assert.Equal(1073741824u, a.AdapterRAMInBytes);
            // Both values come from the display-class device that TestMachine.Device writes for
            // the adapter name.
            Assert.Equal(("Maker of Telemetry GPU A", "Bus of Telemetry GPU A"), (a.Manufacturer, a.Location));
            Assert.Equal((4294967296ul, 8589934592ul), (a.DedicatedVideoMemoryInBytes, a.SharedAdapterMemoryInBytes));
            Assert.Equal((0ul, 0ul), (b.DedicatedVideoMemoryInBytes, b.SharedAdapterMemoryInBytes));
        }

        [Fact]
        public void CollectData_LeavesOutAControllerWithoutDeviceId_AndIsEmptyOnAFailedQueryOrACancel()
        {
            // The plug-in is built once, and each call reads whichever machine is current, so each
            // new TestMachine changes what the next CollectData sees.
            var plugin = new VideoAdapterDiagnostic(new Agent());
            new TestMachine();
            // A fresh folder has no Win32_VideoController file, so the query fails and the result
            // is empty.
            Assert.Empty(plugin.CollectData(CancellationToken.None));

            // The raw instance has no DeviceID line, unlike those that Adapter writes, and is
            // expected to be dropped while Kept GPU stays.
            new TestMachine().Raw("Win32_VideoController.txt", "Name=No Id GPU\nPNPDeviceID=PCI\\VEN_0\n\n").Adapter("Kept GPU", @"PCI\VEN_1");
            Assert.Equal(@"VideoAdapter_PCI\VEN_1", Assert.Single(plugin.CollectData(CancellationToken.None)).InstanceId);
            // An already-cancelled token gives no records, even though the machine still has an
            // adapter.
            Assert.Empty(plugin.CollectData(new CancellationToken(true)));
        }
    }
}
