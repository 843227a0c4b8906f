/*
 * Runs video adapter diagnostics through TestAgent on the Sample machine. The tests check which
 * subtests reach 100 on each device, the overall result strings, and the updates for unsupported
 * keys, unknown or driverless devices, a missing UI engine and a cancel. Arguments builds the run
 * arguments, where passing no subtests means a whole run, and FinishedKeys reads the recorded
 * progress back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Diagnostics.Common;
using UIEngine;
using Xunit;
using static Torritix.GalveVex.Plugins.Tests.TestMachine;

namespace Torritix.GalveVex.Plugins.Tests
{
    public class VideoRunTests
    {
        private static VideoAdapterDiagnosticArguments Arguments(VideoAdapterDiagnosticType type, params SubTest[] subTests)
        {
            return new VideoAdapterDiagnosticArguments(type) { UiEngineInterfaceProxy = new uiEngineServerInterfaces(), SubTests = subTests.ToList() };
        }

        private static List<string> FinishedKeys(TestAgent agent, string pnpId)
        {
            // Keys that reached progress 100 on the device, each listed once, in the order they
            // finished.
            return agent.Updates.Where(u => u.DeviceId == Item(pnpId) && u.Progress == 100).Select(u => u.TestKey).Distinct().ToList();
        }

        [Fact]
        public void WholeRun_RunsEachDevicesSubtestsButGSyncAndFreeSync_AndEndsAt100Completed()
        {
            Sample();
            var agent = new TestAgent();

            var results = agent.Run<VideoAdapterDiagnosticResult>(Arguments(VideoAdapterDiagnosticType.Functional), default, A, B);

            Assert.Equal(new[] { Item(A), Item(B) }, results.Select(r => r.ItemId));
            Assert.All(results, r => Assert.Equal(("Pass", true), (r.Data.OverallResult.ResultString, r.Data.OverallResult.Result)));
            // A's G-Sync line (subtest 5) is left out of a whole run, and so is B's FreeSync line
            // (subtest 4).
            Assert.Equal(new[] { "vf.memory", "vf.shader", "vf.texture" }, FinishedKeys(agent, A));
            Assert.Equal(new[] { "vf.memory" }, FinishedKeys(agent, B));
            // The final update marks the diagnostic complete at 100 overall.
            Assert.Equal((100, true), (agent.Updates.Last().OverallProgress, agent.Updates.Last().IsDiagnosticCompleted));
        }

        [Fact]
        public void ChosenSubtests_RunInTheOrderAsked_WithUpperCasedParameters_AndAMissingKeyFailsTheDevice()
        {
            Sample();
            var agent = new TestAgent();
            var uiEngineOutput = new StringWriter();
            var console = Console.Out;
            // Console output is captured to read what the UI engine was asked to run; the finally
            // block restores it even if Run throws.
            Console.SetOut(uiEngineOutput);
            List<DiagnosticsDatatypeItem<VideoAdapterDiagnosticResult>> results;
            try
            {
                results = agent.Run<VideoAdapterDiagnosticResult>(Arguments(VideoAdapterDiagnosticType.Stress,
                    new SubTest { Key = "vs.memory", Parameters = new List<SubTestParameter> { new SubTestParameter { Name = "level", Value = "high" } } },
                    new SubTest { Key = "vs.render" }), default, A, B);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal(new[] { "vs.memory", "vs.render" }, FinishedKeys(agent, A));
            // Subtest 12 is vs.memory on A, and the parameter's name and value are expected in
            // upper case.
            Assert.Contains(@"subtest 12 on PCI\VEN_A [LEVEL=HIGH]", uiEngineOutput.ToString());
            // A ran both subtests, but the Fail line for vs.memory fails the device.
            Assert.Equal(("Fail", false), (results[0].Data.OverallResult.ResultString, results[0].Data.OverallResult.Result));
            // Only B lacks vs.memory, so there is exactly one NotSupported update, and B still
            // goes on to vs.render.
            var notSupported = Assert.Single(agent.Updates, u => u.Result == ResultType.NotSupported);
            Assert.Equal(("vs.memory", "NotSupported"), (notSupported.TestKey, notSupported.ResultKey));
            Assert.Equal(new[] { "vs.render" }, FinishedKeys(agent, B));
            Assert.Equal(("NotSupported", false), (results[1].Data.OverallResult.ResultString, results[1].Data.OverallResult.Result));
        }

        [Fact]
        public void AKeyNoDeviceHas_IsReportedNotApplicable_AndFailsTheDevice()
        {
            Sample();
            var agent = new TestAgent();

            var result = Assert.Single(agent.Run<VideoAdapterDiagnosticResult>(Arguments(VideoAdapterDiagnosticType.Functional, new SubTest { Key = "no.such.key" }), default, A));

            var notApplicable = Assert.Single(agent.Updates, u => u.Result == ResultType.NotSupported);
            // A key that is in no configuration line gets NotApplicable as both test name and
            // result key, but the result type is still NotSupported.
            Assert.Equal(("no.such.key", "NotApplicable", "NotApplicable"), (notApplicable.TestKey, notApplicable.TestName, notApplicable.ResultKey));
            Assert.False(result.Data.OverallResult.Result);
        }

        [Fact]
        public void AnInvalidItem_AndADeviceWithoutDrivers_EachGetOneUpdateAndNoResult()
        {
            Sample();
            var agent = new TestAgent();

            var results = agent.Run<VideoAdapterDiagnosticResult>(Arguments(VideoAdapterDiagnosticType.Functional), default, @"PCI\VEN_NONE", C);

            Assert.Empty(results);
            // With two items, the first to finish moves overall progress to 50 and the second to
            // 100. VEN_NONE is no adapter, and C's problem code gives Error; neither yields a
            // result.
            Assert.Equal(new[] { (Item(@"PCI\VEN_NONE"), ResultType.NoDeviceFound, (int?)50), (Item(C), ResultType.Error, 100) },
                agent.Updates.Select(u => (u.DeviceId, u.Result, u.OverallProgress)));
            Assert.True(agent.Updates.Last().IsDiagnosticCompleted);
        }

        [Fact]
        public void WithoutAUIEngine_TheResultIsError()
        {
            Sample();
            // No UiEngineInterfaceProxy is set; B has subtests, so the missing engine is the only
            // reason for Error.
            var arguments = new VideoAdapterDiagnosticArguments(VideoAdapterDiagnosticType.Functional);

            var result = Assert.Single(new TestAgent().Run<VideoAdapterDiagnosticResult>(arguments, default, B));

            Assert.Equal(("Error", false), (result.Data.OverallResult.ResultString, result.Data.OverallResult.Result));
        }

        [Fact]
        public void ACancelDuringTheRun_GivesUserAborted()
        {
            Sample();
            var agent = new TestAgent();
            using var cancellation = new CancellationTokenSource();
            // Cancels at the first subtest's 100 update; because updates arrive inline, the run
            // sees the cancel before A's second subtest starts.
            agent.OnReport = update =>
            {
                if (update.Progress == 100)
                {
                    cancellation.Cancel();
                }
            };

            var result = Assert.Single(agent.Run<VideoAdapterDiagnosticResult>(Arguments(VideoAdapterDiagnosticType.Functional), cancellation.Token, A));

            Assert.Equal(("UserAborted", false), (result.Data.OverallResult.ResultString, result.Data.OverallResult.Result));
            // Only vf.memory finished, which shows the run stopped after its first subtest.
            Assert.Equal(new[] { "vf.memory" }, FinishedKeys(agent, A));
        }
    }
}
