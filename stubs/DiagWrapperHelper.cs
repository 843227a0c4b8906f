// Stand-in for the video diagnostics engine's helper types and for the agent SDK's plug-in
// interface over that engine.
using System;
using System.Collections.Generic;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Common.Utilities.Helpers;

namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>
    /// One subtest of the engine. Equal when all fields are.
    /// </summary>
    public class DIAGNOSTIC_INFO
    {
        public int SubTestId { get; set; }
        public string DiagTestName { get; set; } = string.Empty;
        public string DiagTestKey { get; set; } = string.Empty;
        public string DiagId { get; set; } = string.Empty;
        public string REKey { get; set; } = string.Empty;

        public override bool Equals(object obj)
        {
            return obj is DIAGNOSTIC_INFO other && SubTestId == other.SubTestId && DiagTestName == other.DiagTestName
                && DiagTestKey == other.DiagTestKey && DiagId == other.DiagId && REKey == other.REKey;
        }

        public override int GetHashCode() => (SubTestId, DiagTestName, DiagTestKey, DiagId, REKey).GetHashCode();
    }

    public enum STATUSCODE
    {
    }

    public delegate void RunTestCallback(int percent);

    /// <summary>
    /// One subtest run, as the engine's result list gives it.
    /// </summary>
    public class DiagResultInfo
    {
        public DiagResultInfo(int subTestId, string testName, string deviceId, string resultKey, string diagId)
        {
            SubTestId = subTestId;
            TestName = testName;
            DeviceId = deviceId;
            ResultKey = resultKey;
            DiagId = diagId;
        }

        public int SubTestId { get; }
        public string TestName { get; }
        public string DeviceId { get; }
        public string ResultKey { get; }
        public string DiagId { get; }
    }

    public class SensorData
    {
    }
}

namespace Torritix.GalveVex.Common.PluginInterfaces
{
    public interface IVideoAdapterDiagWrapperHelper
    {
        List<string> GetTestGroupNames(string deviceId);
        List<DIAGNOSTIC_INFO> GetDiagnostics(string diagType, COMMODITY_TYPE commodityType, string deviceId);
        List<DIAGNOSTIC_INFO> GetMainDiagnostics(string diagType, COMMODITY_TYPE commodityType);
        DIAGNOSTIC_INFO GetGSyncInfo();
        DIAGNOSTIC_INFO GetFreeSyncInfo();
        void SetCancelFlag(bool flag);
    }
}
