// Stand-in for the native video diagnostics engine. Its configuration is VideoDiags.csv of the
// stand-in machine, no header, one line per subtest that a device supports:
// Group,SubTestId,TestName,TestKey,DiagId,REKey,DeviceId,Result. Running a subtest gives its Result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Stubs;

namespace VideoDiagnosticWrapper
{
    public class SubTestParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace VideoDiags
{
    public class DiagWrapper
    {
        private const string ConfigurationFile = "VideoDiags.csv";
        private readonly List<Tuple<int, string, string, string, string>> _results = new List<Tuple<int, string, string, string, string>>();
        private bool _cancel;

        private class Row
        {
            public string Group, DeviceId, Result;
            public DIAGNOSTIC_INFO Info;
        }

        public string GetConfiguration()
        {
            var path = StubMachine.PathOf(ConfigurationFile);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private List<Row> Rows()
        {
            return GetConfiguration().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(','))
                .Select(f => new Row
                {
                    Group = f[0],
                    DeviceId = f[6],
                    Result = f[7],
                    Info = new DIAGNOSTIC_INFO { SubTestId = int.Parse(f[1]), DiagTestName = f[2], DiagTestKey = f[3], DiagId = f[4], REKey = f[5] }
                }).ToList();
        }

        private IEnumerable<Row> DeviceRows(string deviceId)
        {
            return Rows().Where(row => string.Equals(row.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The device's test groups, null for a device the configuration does not name.
        /// </summary>
        public List<string> GetTestGroupNames(string deviceId)
        {
            var groups = DeviceRows(deviceId).Select(row => row.Group).Distinct().ToList();
            return groups.Count == 0 ? null : groups;
        }

        public List<DIAGNOSTIC_INFO> GetSubtestInfo(string group, string deviceId)
        {
            return DeviceRows(deviceId).Where(row => row.Group == group).Select(row => row.Info).ToList();
        }

        /// <summary>
        /// Each subtest key of the group once, whichever device has it.
        /// </summary>
        public List<DIAGNOSTIC_INFO> GetAllSubtestInfo(string group)
        {
            return Rows().Where(row => row.Group == group).Select(row => row.Info).GroupBy(info => info.DiagTestKey).Select(keys => keys.First()).ToList();
        }

        public List<int> GetSubTestIDs(string group, string deviceId) => GetSubtestInfo(group, deviceId).Select(info => info.SubTestId).ToList();

        public List<string> GetSubTestNames(string group, string deviceId) => GetSubtestInfo(group, deviceId).Select(info => info.DiagTestName).ToList();

        public string TestCodeFromSubTestID(int subTestId) => Rows().FirstOrDefault(row => row.Info.SubTestId == subTestId)?.Info.DiagId;

        public DIAGNOSTIC_INFO GetGSyncInfo() => Rows().FirstOrDefault(row => row.Info.DiagTestName == "G-Sync")?.Info;

        public DIAGNOSTIC_INFO GetFreeSyncInfo() => Rows().FirstOrDefault(row => row.Info.DiagTestName == "FreeSync")?.Info;

        public void SetCancelFlag(bool flag)
        {
            _cancel = flag;
        }

        /// <summary>
        /// Runs a subtest on a device: reports 50, then 100, and gives the result key, the DiagId and
        /// the engine's messages. UserAborted while the cancel flag is set, NotSupported for a
        /// subtest the device lacks.
        /// </summary>
        public Tuple<string, string, List<string>> RunSubTest(int subTestId, string deviceId, RunTestCallback callback)
        {
            var row = DeviceRows(deviceId).FirstOrDefault(r => r.Info.SubTestId == subTestId);
            var result = _cancel ? "UserAborted" : row?.Result ?? "NotSupported";
            if (!_cancel && row != null)
            {
                callback?.Invoke(50);
                callback?.Invoke(100);
            }

            var name = row?.Info.DiagTestName ?? string.Empty;
            var diagId = row?.Info.DiagId ?? string.Empty;
            _results.Add(Tuple.Create(subTestId, name, deviceId, result, diagId));
            return Tuple.Create(result, diagId, new List<string> { $"{name} ({subTestId}) on {deviceId}: {result}" });
        }

        /// <summary>
        /// One entry per subtest run on this instance: SubTestId, TestName, DeviceId, result key, DiagId.
        /// </summary>
        public List<Tuple<int, string, string, string, string>> GetResultList() => _results.ToList();

        public string TestResults => string.Join(Environment.NewLine, _results.Select(r => $"{r.Item1},{r.Item2},{r.Item3},{r.Item4},{r.Item5}"));
    }
}
