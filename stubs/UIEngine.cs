// Stand-in for the UI engine server that shows the video tests: it runs each subtest on the video
// diagnostics engine stand-in, raising TestProgressChanged for each percent the engine reports,
// and keeps the subtest's result key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoDiagnosticWrapper;
using VideoDiags;

namespace UIEngine
{
    public class uiEngineServerInterfaces
    {
        private readonly DiagWrapper _engine = new DiagWrapper();
        private string _testStatus = string.Empty;

        public event EventHandler<int> TestProgressChanged;

        public Task InvokeUI(string idmName, ushort subTestId, string deviceId, List<SubTestParam> parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Console.WriteLine($"UIEngine: {idmName} subtest {subTestId} on {deviceId} [{string.Join(", ", parameters.Select(p => $"{p.Name}={p.Value}"))}]");
            _testStatus = _engine.RunSubTest(subTestId, deviceId, percent => TestProgressChanged?.Invoke(this, percent)).Item1;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The last subtest's result key, empty before any subtest ran.
        /// </summary>
        public Task<string> GetTestStatus() => Task.FromResult(_testStatus);
    }
}
