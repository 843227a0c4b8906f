/*
 * Checks VideoAdapterDiagWrapperHelper directly against the Sample configuration: the device ids
 * it reads, a single subtest run with its recorded result, and diagnostics filtered by commodity.
 */
using System.Collections.Generic;
using System.Linq;
using Torritix.GalveVex.Common.Utilities.Helpers;
using Xunit;
using static Torritix.GalveVex.Plugins.Tests.TestMachine;

namespace Torritix.GalveVex.Plugins.Tests
{
    public class HelperTests
    {
        [Fact]
        public void GetValidItemIds_GivesEachConfigurationLinesSecondToLastField()
        {
            Sample();

            // One entry per configuration line, in file order and with duplicates kept: nine lines
            // for A, three for B and one each for C and D.
            Assert.Equal(new[] { A, A, A, A, A, A, A, A, A, B, B, B, C, D }, new VideoAdapterDiagWrapperHelper().GetValidItemIds());
        }

        [Fact]
        public void RunSubTest_ReportsProgress_AndTheResultListAndStringShowThatRun()
        {
            Sample();
            var helper = new VideoAdapterDiagWrapperHelper();
            var reported = new List<int>();

            var run = helper.RunSubTest(12, A, reported.Add);

            // Subtest 12 on A is the Memory Stress line, whose Result field is Fail and whose
            // DiagId is VS12.
            Assert.Equal(("Fail", "VS12"), (run.Item1, run.Item2));
            Assert.Equal(new[] { 50, 100 }, reported);
            var result = Assert.Single(helper.GetResultList());
            Assert.Equal((12, A, "Fail", "VS12"), (result.SubTestId, result.DeviceId, result.ResultKey, result.DiagId));
            // The results string joins the run's SubTestId, TestName, DeviceId, result key and
            // DiagId with commas.
            Assert.Contains(@"12,Memory Stress,PCI\VEN_A,Fail,VS12", helper.GetResultsString());
        }

        [Fact]
        public void Diagnostics_AreNullForAnotherCommodity()
        {
            Sample();
            var helper = new VideoAdapterDiagWrapperHelper();

            // These are B's Video - functional lines in configuration order, with the FreeSync
            // subtest still listed.
            Assert.Equal(new[] { "vf.memory", "vf.freesync" }, helper.GetDiagnostics("Video - functional", COMMODITY_TYPE.COMMODITY_VIDEO_ADAPTER, B).Select(d => d.DiagTestKey));
            // A commodity other than the video adapter gives null rather than an empty list, for
            // both per-device and main diagnostics.
            Assert.Null(helper.GetDiagnostics("Video - functional", (COMMODITY_TYPE)1, B));
            Assert.Null(helper.GetMainDiagnostics("Video - functional", (COMMODITY_TYPE)1));
        }
    }
}
