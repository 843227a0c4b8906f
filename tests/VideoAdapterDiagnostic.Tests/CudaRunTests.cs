/*
 * Runs the plug-in's CUDA diagnostics through TestAgent on the Sample machine and checks
 * per-device results, the order of progress updates and how often the UI engine is terminated. In
 * the configuration only A and D have CUDA rows, and D has no stress row, so these runs are
 * expected to turn B away and give D no pass for stress.
 */
using System.Linq;
using Torritix.GalveVex.DiagnosticResults;
using UIEngine;
using Xunit;
using static Torritix.GalveVex.Plugins.Tests.TestMachine;

namespace Torritix.GalveVex.Plugins.Tests
{
    public class CudaRunTests
    {
        [Fact]
        public void CudaRun_GivesAResultPerCudaDevice_WithEachSubtestsProgressOnce_AndTerminatesTheUIEngineAfterEach()
        {
            Sample();
            var agent = new TestAgent();
            var arguments = new CudaDiagnosticArguments(CudaDiagnosticType.Functional) { UiEngineInterfaceProxy = new uiEngineServerInterfaces() };

            var results = agent.Run<CudaDiagnosticResult>(arguments, default, A, B, D);

            Assert.Equal(new[] { (Item(A), "Pass"), (Item(D), "Fail") }, results.Select(r => (r.ItemId, r.Data.OverallResult.ResultString)));
            // Each subtest reports 50 once before 100, so filtering on 50 lists each CUDA
            // functional subtest that ran: A's rows 21 and 22 in configuration order, then D's row
            // 21.
            Assert.Equal(new[] { (Item(A), "cf.memory"), (Item(A), "cf.compute"), (Item(D), "cf.memory") },
                agent.Updates.Where(u => u.Progress == 50).Select(u => (u.DeviceId, u.TestKey)));
            var noCuda = Assert.Single(agent.Updates, u => u.DeviceId == Item(B));
            Assert.Equal(ResultType.NoDeviceFound, noCuda.Result);
            // Two terminations, one for each device that actually ran CUDA subtests (A and D); B's
            // rejected item adds none.
            Assert.Equal(2, agent.Manager.UIEngineTerminations);
        }

        [Fact]
        public void ACudaDeviceWithNoSubtestOfTheType_IsNotReportedAsPassed()
        {
            Sample();
            var arguments = new CudaDiagnosticArguments(CudaDiagnosticType.Stress) { UiEngineInterfaceProxy = new uiEngineServerInterfaces() };

            // D's only CUDA row is functional, so a stress run finds no subtest for it.
            var result = Assert.Single(new TestAgent().Run<CudaDiagnosticResult>(arguments, default, D));

            Assert.Equal(("NoDeviceFound", false), (result.Data.OverallResult.ResultString, result.Data.OverallResult.Result));
        }
    }
}
