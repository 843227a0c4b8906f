using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Common.PluginInterfaces;
using Torritix.GalveVex.Common.Utilities.Helpers;
using VideoDiags;

namespace Torritix.GalveVex.Plugins;

public class VideoAdapterDiagWrapperHelper : IVideoAdapterDiagWrapperHelper
{
    /// <summary>
    ///     Video diag wrapper
    /// </summary>
    private readonly DiagWrapper _wrapper;

    /// <summary>
    /// Constructor
    /// </summary>
    public VideoAdapterDiagWrapperHelper()
    {
        // One wrapper per helper instance, so results, the cancel flag and configuration are
        // shared by every call on this instance.
        _wrapper = new DiagWrapper();
    }

    /// <summary>
    /// Get results string
    /// </summary>
    public string GetResultsString()
    {
        return _wrapper.TestResults;
    }

    /// <summary>
    /// Get the list of valid item Ids
    /// </summary>
    public List<string> GetValidItemIds()
    {
        // "." does not cross line breaks, so each match stays within one line. Because the first
        // ".*" is greedy, the group takes the second-to-last comma field: "a,b,c,d" gives "c".
        // Lines with fewer than two commas add nothing.
        var pattern = new Regex(".*,(.*),.*");
        return pattern.Matches(_wrapper.GetConfiguration()).Cast<Match>().Select(m => m.Groups[1]?.Value).ToList();
    }

    /// <summary>
    /// Run diagnostic test
    /// </summary>
    public STATUSCODE Run(int testCase, string itemId)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Run diagnostic test with a callback function to track result
    /// </summary>
    public bool Run(int testCase, string itemId, RunTestCallback RunTestcb)
    {
        return false;
    }

    /// <summary>
    /// Run a subtest combining id and Code
    /// </summary>
    public Tuple<string, string, List<string>> RunSubTest(int testCase, string itemId, RunTestCallback RunTestcb)
    {
        // The callback is passed straight to the wrapper, which reports progress through it.
        return _wrapper.RunSubTest(testCase, itemId, RunTestcb);
    }

    /// <summary>
    /// Get the result list after tests are run
    /// </summary>
    public List<DiagResultInfo> GetResultList()
    {
        // Each five-item tuple maps to DiagResultInfo positionally, keeping the wrapper's order.
        return _wrapper.GetResultList().Select((info) => 
            new DiagResultInfo(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5)).ToList();
    }

    /// <summary>
    /// Get device information
    /// </summary>
    public string GetDeviceInfo()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Get a list of test group names
    /// </summary>
    public List<string> GetTestGroupNames(string deviceId)
    {
        return _wrapper.GetTestGroupNames(deviceId);
    }

    /// <summary>
    /// Get a list of subtest IDs for a test name
    /// </summary>
    public List<int> GetSubTestIDs(string test, string deviceId)
    {
        return _wrapper.GetSubTestIDs(test, deviceId);
    }

    /// <summary>
    /// Get a list of subtest names for a test name
    /// </summary>
    public List<string> GetSubTestNames(string test, string deviceId)
    {
        return _wrapper.GetSubTestNames(test, deviceId);
    }

    /// <summary>
    /// Return test code from subtest ID
    /// </summary>
    public string GetTestCodeFromSubTest(int subTestId)
    {
        return _wrapper.TestCodeFromSubTestID(subTestId);
    }

    /// <summary>
    /// Set cancel flag for running test
    /// </summary>
    public void SetCancelFlag(bool flag)
    {
        // The flag is stored in the shared wrapper, so it applies to any run on this instance.
        _wrapper.SetCancelFlag(flag);
    }

    /// <summary>
    /// Get telemetry data anytime during runtime
    /// </summary>
    public virtual List<SensorData> GetTelemetryData()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Get diagnostic of one commodity
    /// </summary>
    public virtual List<DIAGNOSTIC_INFO> GetDiagnostics(string diagType, COMMODITY_TYPE commodityType, string deviceId)
    {
        // Non-video commodities return null rather than an empty list, so callers must check for
        // null.
        if (commodityType != COMMODITY_TYPE.Video)
        {
            return null;
        }

        return _wrapper.GetSubtestInfo(diagType, deviceId);
    }

    /// <summary>
    /// Get the main diagnostics of one commodity.
    /// </summary>
    public virtual List<DIAGNOSTIC_INFO> GetMainDiagnostics(string diagType, COMMODITY_TYPE commodityType)
    {
        // Same null-for-non-video rule as GetDiagnostics.
        if (commodityType != COMMODITY_TYPE.Video)
        {
            return null;
        }

        return _wrapper.GetAllSubtestInfo(diagType);
    }

    /// <summary>
    /// Gets the gsync information.
    /// </summary>
    public DIAGNOSTIC_INFO GetGSyncInfo()
    {
        return _wrapper?.GetGSyncInfo();
    }

    /// <summary>
    /// Gets the FreeSync information.
    /// </summary>
    public DIAGNOSTIC_INFO GetFreeSyncInfo()
    {
        return _wrapper?.GetFreeSyncInfo();
    }
}
