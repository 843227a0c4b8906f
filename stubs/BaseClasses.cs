// Stand-in for the agent SDK's diagnostic base classes: result key mapping, the item and device
// checks, and the progress reports a plug-in sends for a device it cannot test.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Common.Utilities.BaseClasses
{
    /// <summary>
    /// Marks the method the agent's DiagnosticManager runs for one type of arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }

    public class BaseDiagnostic
    {
        public static string GetMappedResultKey(ResultType resultType) => resultType.ToString();

        /// <summary>
        /// The result type of that name, Error for other text.
        /// </summary>
        public static ResultType GetMappedResultType(string resultKey)
        {
            return Enum.IsDefined(typeof(ResultType), resultKey ?? string.Empty) ? (ResultType)Enum.Parse(typeof(ResultType), resultKey) : ResultType.Error;
        }

        /// <summary>
        /// The Pass key and true when every key maps to Pass, else the first other key and false.
        /// </summary>
        public static (string, bool) EvaluateOverallResult(List<string> resultKeys)
        {
            var failed = resultKeys.FirstOrDefault(key => GetMappedResultType(key) != ResultType.Pass);
            return failed == null ? (GetMappedResultKey(ResultType.Pass), true) : (failed, false);
        }
    }

    public abstract class BaseDiagnosticPlugin : BaseDiagnostic
    {
        private const int DriversNotInstalled = 28;

        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid datatypeGuid)
        {
            _log = new ConsoleDtpLog(logId);
        }

        public virtual List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken) => new List<CommodityDataCommonFormat>();

        public virtual bool IsSupportedDiagnosticType(Guid diagnosticId, string itemId, Enum diagnosticType) => false;

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<Enum> GetSupportedDiagnosticTypes(string itemId);

        /// <summary>
        /// The items are the collected records' instance ids.
        /// </summary>
        protected List<string> GetValidItemIds() => CollectData(CancellationToken.None).Select(data => data.InstanceId).ToList();

        /// <summary>
        /// The PnP device id of an item: the text after the first "_".
        /// </summary>
        protected string GetPnpDeviceId(string itemId) => itemId.Substring(itemId.IndexOf('_') + 1);

        /// <summary>
        /// One entry per requested item, in order: valid when the diagnostic offers the item and,
        /// where a setup class is given, that class holds its device; a driver install error when
        /// that device's drivers are not installed. The callers report the invalid ones.
        /// </summary>
        protected List<(string itemId, bool IsValid, bool IsDriverInstallError)> GetDeviceStatus(Guid diagnosticId, List<string> itemIds, IProgress<ProgressUpdate> progress, string testName, string testKey, int unusedCount = 0, Guid classGuid = default, bool unusedFlag = true)
        {
            var offered = GetItemIds(diagnosticId);
            var devices = new List<DeviceEnumeration.DeviceInformation>();
            if (classGuid != default)
            {
                DeviceEnumeration.GetAllDevInfoForClassGuid(classGuid.ToString("B"), devices);
            }

            return itemIds.Select(itemId =>
            {
                var device = devices.FirstOrDefault(d => string.Equals(d.InstanceId, GetPnpDeviceId(itemId), StringComparison.OrdinalIgnoreCase));
                return (itemId, offered.Contains(itemId) && (classGuid == default || device != null), device?.ProblemCode == DriversNotInstalled);
            }).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int overallProgress)
        {
            Report(progress, testName, testKey, itemId, overallProgress, ResultType.NoDeviceFound, GetMappedResultKey(ResultType.NoDeviceFound), "No device found");
        }

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, string itemId)
        {
            Report(progress, testName, testKey, itemId, overallProgress, ResultType.Error, GetMappedResultKey(ResultType.Error), "Device drivers are not installed");
        }

        public void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string message, string resultKey)
        {
            Report(progress, testName, testKey, string.Empty, null, ResultType.NotSupported, resultKey, message);
        }

        private static void Report(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int? overallProgress, ResultType result, string resultKey, string message)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                Progress = 100,
                TestName = testName,
                TestKey = testKey,
                DeviceId = itemId,
                Result = result,
                ResultKey = resultKey,
                ErrorCodeDescription = message,
                IsDiagnosticCompleted = overallProgress == 100
            });
        }
    }
}
