/*
 * Builds test machines as text files in a fresh temporary folder named through the STUB_MACHINE
 * environment variable, and starts the plug-in with an Agent and a DiagnosticManager for the run
 * tests. Each TestMachine constructor repoints the variable, so only the newest machine is
 * visible, and its builder calls must finish before the code under test reads the files. Builders
 * append to the files, so chained calls add up instances, devices and configuration lines.
 * TestAgent runs a diagnostic synchronously and records every progress update in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Torritix.GalveVex.Client.Framework.Common.Interfaces;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Diagnostics.Common;
using Torritix.GalveVex.Diagnostics.DiagnosticManager;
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
        /// <summary>
        /// PnP ids of the four Sample adapters; Item turns each one into its item id.
        /// </summary>
        public const string A = @"PCI\VEN_A", B = @"PCI\VEN_B", C = @"PCI\VEN_C", D = @"PCI\VEN_D";

        private const string DisplayClassFile = "{4d36e968-e325-11ce-bfc1-08002be10318}.txt";
        /// <summary>
        /// Each machine gets its own GUID-named folder, so files from earlier tests are not seen;
        /// the folders are not removed afterwards.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public TestMachine()
        {
            Directory.CreateDirectory(_folder);
            // The variable is process-wide, so the most recently constructed machine is the one
            // every reader sees.
            Environment.SetEnvironmentVariable("STUB_MACHINE", _folder);
        }

        /// <summary>
        /// A Win32_VideoController instance named name, with the PnP id and the given extra
        /// properties, and its display-class device.
        /// </summary>
        /// <summary>
        /// A: every group, a G-Sync subtest, a failing stress subtest; B: video only, a FreeSync
        /// subtest; C: drivers not installed; D: CUDA functional only, failing.
        /// </summary>
        public static TestMachine Sample()
        {
            // C's display-class device gets problem code 28, which the run tests expect to be
            // handled as drivers not installed. Configuration lines are grouped per device, and
            // queries return each device's subtests in this order.
            return new TestMachine().Adapter("Run GPU A", A).Adapter("Run GPU B", B).Adapter("Run GPU C", C, problemCode: 28).Adapter("Run GPU D", D).SubTests(
                $"Video - functional,1,Memory,vf.memory,VF1,RE1,{A},Pass",
                $"Video - functional,2,Shader,vf.shader,VF2,RE2,{A},Pass",
                $"Video - functional,3,Texture,vf.texture,VF3,RE3,{A},Pass",
                $"Video - functional,5,G-Sync,vf.gsync,VF5,RE5,{A},Pass",
                $"Video - stress,11,Render,vs.render,VS11,RE11,{A},Pass",
                $"Video - stress,12,Memory Stress,vs.memory,VS12,RE12,{A},Fail",
                $"CUDA - functional,21,CUDA Memory,cf.memory,CF21,RE21,{A},Pass",
                $"CUDA - functional,22,CUDA Compute,cf.compute,CF22,RE22,{A},Pass",
                $"CUDA - stress,31,CUDA Burn,cs.burn,CS31,RE31,{A},Pass",
                $"Video - functional,1,Memory,vf.memory,VF1,RE1,{B},Pass",
                $"Video - functional,4,FreeSync,vf.freesync,VF4,RE4,{B},Pass",
                $"Video - stress,11,Render,vs.render,VS11,RE11,{B},Pass",
                $"Video - functional,1,Memory,vf.memory,VF1,RE1,{C},Pass",
                $"CUDA - functional,21,CUDA Memory,cf.memory,CF21,RE21,{D},Fail");
        }

        /// <summary>
        /// For example, PCI\VEN_A becomes VideoAdapter_PCI\VEN_A.
        /// </summary>
        public static string Item(string pnpId) => "VideoAdapter_" + pnpId;

        public TestMachine Adapter(string name, string pnpId, string properties = "", int problemCode = 0)
        {
            // An instance is one property per line and ends with a blank line; DeviceID is built
            // from the name, and the extra properties go just before that blank line.
            Append("Win32_VideoController.txt", $"DeviceID=VideoController_{name}\nName={name}\nPNPDeviceID={pnpId}\n{properties}\n\n");
            return Device(name, pnpId, problemCode);
        }

        public TestMachine Device(string name, string pnpId, int problemCode = 0)
        {
            // Manufacturer and Location are built from the name so the telemetry tests can check
            // them; InstanceId links the device to the adapter's PnP id.
            Append(DisplayClassFile, $"Name={name}\nDescription={name}\nManufacturer=Maker of {name}\nLocation=Bus of {name}\nInstanceId={pnpId}\nProblemCode={problemCode}\n\n");
            return this;
        }

        /// <summary>
        /// The engine's configuration lines: Group,SubTestId,TestName,TestKey,DiagId,REKey,DeviceId,Result.
        /// </summary>
        public TestMachine SubTests(params string[] lines)
        {
            // The trailing newline lets a later SubTests call append whole lines; the engine's
            // parser drops empty lines.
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
            // Writes under HKEY_LOCAL_MACHINE, with the key name and Description both set to the
            // adapter name and the memory sizes stored as decimal strings. The key stays in place
            // after the test.
            using var key = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\DirectX\{description}");
            key.SetValue("Description", description);
            key.SetValue("DedicatedVideoMemory", dedicated.ToString());
            key.SetValue("SharedSystemMemory", shared.ToString());
        }

        /// <summary>
        /// File.AppendAllText creates the file on first use, so a builder needs no setup step.
        /// </summary>
        private void Append(string fileName, string text) => File.AppendAllText(Path.Combine(_folder, fileName), text);
    }

    /// <summary>
    /// The agent's part: the plug-in started with a DiagnosticManager.
    /// </summary>
    internal class TestAgent
    {
        public readonly VideoAdapterDiagnostic Plugin;
        public readonly DiagnosticManager Manager = new DiagnosticManager();
        public readonly List<ProgressUpdate> Updates = new List<ProgressUpdate>();
        /// <summary>
        /// Called after each update is recorded, so a test can act during a run, for example to
        /// cancel it.
        /// </summary>
        public Action<ProgressUpdate> OnReport = _ => { };

        public TestAgent()
        {
            var agent = new Agent();
            Plugin = new VideoAdapterDiagnostic(agent);
            // Registers the plug-in with Manager before any Run dispatches to it.
            agent.PluginManager.StartPlugins(Plugin, Manager);
        }

        /// <summary>
        /// The token comes before the params ids, so callers pass default to run without
        /// cancellation.
        /// </summary>
        public List<DiagnosticsDatatypeItem<TResult>> Run<TResult>(object arguments, CancellationToken cancellationToken = default, params string[] pnpIds)
        {
            var progress = new SyncProgress(update =>
            {
                Updates.Add(update);
                OnReport(update);
            });
            // Blocks until the run completes; progress arrives inline, so Updates is complete when
            // this returns.
            return Manager.RunDiagnosticAsync<TResult>(Plugin, pnpIds.Select(TestMachine.Item).ToList(), arguments, progress, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts reports to a synchronization context or the thread
        /// pool, this calls the callback on the reporting thread. That keeps the updates in order
        /// and lets OnReport cancel before the next subtest starts.
        /// </summary>
        private class SyncProgress : IProgress<ProgressUpdate>
        {
            private readonly Action<ProgressUpdate> _report;

            public SyncProgress(Action<ProgressUpdate> report) => _report = report;

            public void Report(ProgressUpdate value) => _report(value);
        }
    }
}
