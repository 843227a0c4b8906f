using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// STUB_MACHINE is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.GalveVex.Plugins.Tests
{
    /// <summary>
    /// Writes a stand-in machine in a new folder and points STUB_MACHINE at it.
    /// </summary>
    internal class TestMachine
    {
        private const string DisplayClassFile = "{4d36e968-e325-11ce-bfc1-08002be10318}.txt";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public TestMachine()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("STUB_MACHINE", _folder);
        }

        /// <summary>
        /// A Win32_VideoController instance named name, with the PnP id and the given extra
        /// properties, and its display-class device.
        /// </summary>
        public TestMachine Adapter(string name, string pnpId, string properties = "", int problemCode = 0)
        {
            Append("Win32_VideoController.txt", $"DeviceID=VideoController_{name}\nName={name}\nPNPDeviceID={pnpId}\n{properties}\n\n");
            return Device(name, pnpId, problemCode);
        }

        public TestMachine Device(string name, string pnpId, int problemCode = 0)
        {
            Append(DisplayClassFile, $"Name={name}\nDescription={name}\nManufacturer=Maker of {name}\nLocation=Bus of {name}\nInstanceId={pnpId}\nProblemCode={problemCode}\n\n");
            return this;
        }

        /// <summary>
        /// The engine's configuration lines: Group,SubTestId,TestName,TestKey,DiagId,REKey,DeviceId,Result.
        /// </summary>
        public TestMachine SubTests(params string[] lines)
        {
            Append("VideoDiags.csv", string.Join("\n", lines) + "\n");
            return this;
        }

        public TestMachine Raw(string fileName, string text)
        {
            Append(fileName, text);
            return this;
        }

        public static void DirectX(string description, ulong dedicated, ulong shared)
        {
            using var key = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\DirectX\{description}");
            key.SetValue("Description", description);
            key.SetValue("DedicatedVideoMemory", dedicated.ToString());
            key.SetValue("SharedSystemMemory", shared.ToString());
        }

        private void Append(string fileName, string text) => File.AppendAllText(Path.Combine(_folder, fileName), text);
    }
}
