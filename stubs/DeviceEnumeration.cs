// Stand-in for the agent SDK's SetupAPI device enumeration: the devices of a setup class come from
// <class GUID>.txt of the stand-in machine (braces, lower case).
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.GalveVex.Stubs;

namespace Torritix.GalveVex.Sdk.Common.Utilities.Helpers
{
    public static class DeviceEnumeration
    {
        public class DeviceInformation
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string Manufacturer { get; set; }
            public string Location { get; set; }
            public string InstanceId { get; set; }
            public uint ProblemCode { get; set; }
        }

        /// <summary>
        /// Appends the devices of the setup class.
        /// </summary>
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> devices)
        {
            var instances = StubMachine.ReadInstances(classGuid.ToLowerInvariant() + ".txt") ?? new List<Dictionary<string, string>>();
            devices.AddRange(instances.Select(device => new DeviceInformation
            {
                Name = Value(device, "Name"),
                Description = Value(device, "Description"),
                Manufacturer = Value(device, "Manufacturer"),
                Location = Value(device, "Location"),
                InstanceId = Value(device, "InstanceId"),
                ProblemCode = uint.TryParse(Value(device, "ProblemCode"), out var problemCode) ? problemCode : 0
            }));
        }

        private static string Value(Dictionary<string, string> device, string name)
        {
            return device.TryGetValue(name, out var value) ? value : string.Empty;
        }
    }
}

namespace Torritix.GalveVex.Common.Utilities.WindowsPlatform
{
    public static class WindowsNativeConstants
    {
        public static readonly Guid GUID_DEVCLASS_DISPLAY = new Guid("4d36e968-e325-11ce-bfc1-08002be10318");
    }
}
