/*
 * Exposes video adapter and CUDA diagnostics for display devices and runs them through a UI engine
 * proxy. Support queries ask the wrapper helper for a device's test group names and match them,
 * ignoring case, against the four group-name constants. Each diagnostic entry point filters
 * devices with GetDeviceStatus, stores the caller's UI engine proxy in a field, then runs devices
 * one after another. The per-device runner invokes each subtest, polls once a second until the
 * subtest returns a status string, and reports cloned ProgressUpdate snapshots. Fields carry state
 * between calls: a progress baseline builds up across devices, and an error flag is set in a catch
 * block and cleared in the matching finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Torritix.GalveVex.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Common.Utilities.Extensions;
using Torritix.GalveVex.Common.Utilities.WindowsPlatform;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Metadata;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.GalveVex.Plugins;
using Common;
using Common.PluginInterfaces;
using Common.Utilities.Helpers;
using Client.Framework.Common.Annotations;
using Client.Framework.Common.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Diagnostics.DiagnosticManager;
using Diagnostics.Common;
using global::VideoDiagnosticWrapper;
using UIEngine;

[Plugin(Id, Name, Version = Version, Description = Description)]
public class VideoAdapterDiagnostic : BaseDiagnosticPlugin
{
    private const string Id = "{302fa793-bb96-487c-9641-1eff5bf23ce3}";
    private const string Name = "Video Adapter Diagnostics Plugin";
    private const string LogId = "VidDiag";
    private const string Version = "1.0.0.0";
    private const string Description = "Run video adapter diagnostic tests";
    /// <summary>
    /// These group names are compared, ignoring case, with the wrapper's test group names to decide
    /// support. GenerateTypeAndTestKey also passes them as the group name to GetDiagnostics when a
    /// test runs.
    /// </summary>
    private const string VideoFunctionalName = "Video - functional";
    private const string VideoStressName = "Video - stress";
    private const string CudaFunctionalName = "CUDA - functional";
    private const string CudaStressName = "CUDA - stress";
    /// <summary>
    /// The Lazy defers building the retriever until the first CollectData call.
    /// </summary>
    private readonly System.Lazy<IVideoAdapterInfoRetriever> _retriever;
    private IVideoAdapterDiagWrapperHelper _videoAdapterDiagWrapper;
    /// <summary>
    /// LazyInitializer.EnsureInitialized creates the helper on first access and then returns the
    /// stored instance. Every wrapper call in this class goes through this property.
    /// </summary>
    public IVideoAdapterDiagWrapperHelper VideoAdapterDiagWrapper => LazyInitializer.EnsureInitialized(ref _videoAdapterDiagWrapper, () => new VideoAdapterDiagWrapperHelper());
    /// <summary>
    /// Set by RunVideoAdapterDiagAsync or RunCudaDiagAsync before any per-device test starts. The
    /// per-device runners throw "Cannot connect to UIEngine" when it is still null.
    /// </summary>
    private UIEngine.uiEngineServerInterfaces _uiEngineInterfaceProxy;
    internal const string ErrorMessage = "Failure during VideoAdapter diagnostics";

    /// <summary>
    /// Passed as the first argument of every InvokeUI call.
    /// </summary>
    internal const string IdmName = "VideoIDM";
    /// <summary>
    /// Set only by the generic catch blocks of the per-device runners. The same run's finally block
    /// reads it and resets it, so it never carries over from one device to the next.
    /// </summary>
    private bool hasExceptionOccured;
    /// <summary>
    /// Used only in RunCudaTestAsync's finally block, through a null-conditional call, so nothing
    /// happens there while it is null.
    /// </summary>
    private DiagnosticManager _dm;
    /// <summary>
    /// Baseline for the video overall progress. Each device's progress is added on top of the value
    /// left by the previous device, and the value is reset to 0 at the start of every video run.
    /// </summary>
    private int? lastOverallProgressReported = 0;
    private int? lastOverallProgressReportedCuda = 0;

    /// <inheritdoc />
    public VideoAdapterDiagnostic(IAgent agent)
        : base(LogId, VideoAdapterDiagnosticInfo.Guid)
    {
        _log.Verbose("Constructed VideoAdapterDiagnostic");
        // The factory captures _log and runs on the first access to _retriever.Value.
        _retriever = new System.Lazy<IVideoAdapterInfoRetriever>(() => new VideoAdapterInfoRetriever(_log));

        // Each PluginsStarted event replaces _dm with the first DiagnosticManager among the
        // changed plugins. An event whose list holds no DiagnosticManager sets _dm back to null.
        agent.PluginManager.PluginsStarted += (_, e) =>
        {
            _dm = e.ChangedPlugins.FirstOrDefault(o => o is DiagnosticManager) as DiagnosticManager;
        };
    }

    /// <summary>
    /// Delegates to the lazily built retriever, so the first call also constructs it.
    /// </summary>
    public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
    {
        return _retriever.Value.CollectData(cancellationToken);
    }

    /// <inheritdoc />
    public override bool IsSupportedDiagnosticType(Guid diagnosticId, string itemId, Enum diagnosticType)
    {
        // The mapped PnP id is used for the base call and for the wrapper lookup.
        var pnpDeviceId = GetPnpDeviceId(itemId);
        // The base result is discarded. The return value comes only from the checks below.
        base.IsSupportedDiagnosticType(diagnosticId, pnpDeviceId, diagnosticType);
        var testGroupNames = VideoAdapterDiagWrapper.GetTestGroupNames(pnpDeviceId);
        // A null group list means the wrapper knows no tests for this device, so no diagnostic
        // type is supported.
        if (testGroupNames is null)
        {
            return false;
        }

        // The diagnostic id is matched against the datatype GUID read from a fresh result object's
        // metadata, and diagnosticType is then cast to that diagnostic's enum. For example, a
        // Functional request against the groups {"video - FUNCTIONAL"} returns true because the
        // match ignores case.
        if (diagnosticId == new VideoAdapterDiagnosticResult().Metadata.GetDatatypeGuid())
        {
            return (VideoAdapterDiagnosticType)diagnosticType switch
            {
                VideoAdapterDiagnosticType.Functional => testGroupNames.Contains(VideoFunctionalName, StringComparer.OrdinalIgnoreCase),
                VideoAdapterDiagnosticType.Stress => testGroupNames.Contains(VideoStressName, StringComparer.OrdinalIgnoreCase),
                _ => false
            };
        }
        else if (diagnosticId == new CudaDiagnosticResult().Metadata.GetDatatypeGuid())
        {
            return (CudaDiagnosticType)diagnosticType switch
            {
                CudaDiagnosticType.Functional => testGroupNames.Contains(CudaFunctionalName, StringComparer.OrdinalIgnoreCase),
                CudaDiagnosticType.Stress => testGroupNames.Contains(CudaStressName, StringComparer.OrdinalIgnoreCase),
                _ => false
            };
        }
        // Any other diagnostic id is unsupported and yields false rather than an exception.
        return false;
    }

    /// <inheritdoc />
    public override List<string> GetItemIds(Guid diagnosticId)
    {
        // The valid item ids come from the base class and are filtered below only for CUDA.
        var validItemIds = GetValidItemIds();

        if (diagnosticId == new VideoAdapterDiagnosticResult().Metadata.GetDatatypeGuid())
        {
            // Every valid item is offered for video diagnostics, with no test-group check.
            return validItemIds;
        }
        else if (diagnosticId == new CudaDiagnosticResult().Metadata.GetDatatypeGuid())
        {
            // For CUDA, an item is kept only if its device lists at least one CUDA group.
            return validItemIds.Where(itemId => DoesDeviceSupportCuda(GetPnpDeviceId(itemId))).ToList();
        }

        // Unlike IsSupportedDiagnosticType, an unknown diagnostic id throws here instead of
        // returning false.
        throw new NotSupportedException($"Diagnostic id {diagnosticId} not supported by this plugin");
    }

    /// <inheritdoc />
    public override List<Enum> GetSupportedDiagnosticTypes(string itemId)
    {
        // The list mixes both enum types, and each of the four groups is checked on its own. For
        // example, the groups {"Video - functional", "CUDA - stress"} give
        // [VideoAdapterDiagnosticType.Functional, CudaDiagnosticType.Stress].
        var supportedTypes = new List<Enum>();
        var pnpDeviceId = GetPnpDeviceId(itemId);
        var testGroupNames = VideoAdapterDiagWrapper.GetTestGroupNames(pnpDeviceId);
        //None Case
        if (testGroupNames is null)
        {
            // Returns an empty list, not null, when the device has no test groups.
            return supportedTypes;
        }

        if (testGroupNames.Contains(VideoFunctionalName, StringComparer.OrdinalIgnoreCase))
        {
            supportedTypes.Add(VideoAdapterDiagnosticType.Functional);
        }

        if (testGroupNames.Contains(VideoStressName, StringComparer.OrdinalIgnoreCase))
        {
            supportedTypes.Add(VideoAdapterDiagnosticType.Stress);
        }

        if (testGroupNames.Contains(CudaFunctionalName, StringComparer.OrdinalIgnoreCase))
        {
            supportedTypes.Add(CudaDiagnosticType.Functional);
        }

        if (testGroupNames.Contains(CudaStressName, StringComparer.OrdinalIgnoreCase))
        {
            supportedTypes.Add(CudaDiagnosticType.Stress);
        }

        return supportedTypes;
    }
    /// <summary>
    /// Entry point for video diagnostics. It checks device status with the display device class
    /// GUID, then runs each usable device in turn and returns one result per device that was
    /// actually tested.
    /// </summary>
    [DiagnosticMethod]
    private async Task<List<DiagnosticsDatatypeItem<VideoAdapterDiagnosticResult>>> RunVideoAdapterDiagAsync(List<string> itemIDs, VideoAdapterDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
    {
        var diagnosticType = arguments.GetDiagnosticType();
        var diagnosticId = new VideoAdapterDiagnosticResult().Metadata.GetDatatypeGuid();
        var validDevices =
            GetDeviceStatus(diagnosticId, itemIDs, progress, GetTestName(diagnosticType), GetTestKey(diagnosticType),
                 0, WindowsNativeConstants.GUID_DEVCLASS_DISPLAY, false);

        // When no devices come back, the method returns early and leaves the progress baseline and
        // the proxy field untouched.
        if (!validDevices.Any())
        {
            return [];
        }

        //Reset progress for every run.
        lastOverallProgressReported = 0;
        // Stored in a field so that RunVideoTestAsync can reach the proxy without receiving it as
        // a parameter.
        _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

        var results = new List<DiagnosticsDatatypeItem<VideoAdapterDiagnosticResult>>();
        var deviceIndex = 1;
        var totalDeviceCount = validDevices.Count();
        foreach (var device in validDevices)
        {
            // This is the device's share of overall progress, used only for skipped devices. For
            // example, device 2 of 3 gives (2 * 100.0) / 3 = 66.67, which truncates to 66.
            var overallProgress = (int)((deviceIndex * 100.0) / totalDeviceCount);
            // Devices that are invalid or have a driver install error get only a progress update
            // and no result entry, so the returned list can be shorter than validDevices.
            if (!device.IsValid)
            {
                SendNoDeviceProgressUpdate(progress, GetTestName(diagnosticType), GetTestKey(diagnosticType), device.itemId, overallProgress);
            }
            else if (device.IsDriverInstallError)
            {
                SendDeviceDriverErrorProgressUpdate(progress, GetTestName(diagnosticType), GetTestKey(diagnosticType), overallProgress, device.itemId);
            }
            else
            {
                // Each test is awaited before the next device starts, so devices run one after
                // another and share the progress baseline in order.
                results.Add(new DiagnosticsDatatypeItem<VideoAdapterDiagnosticResult>(await RunVideoTestAsync(arguments, device.itemId, progress, deviceIndex, totalDeviceCount, cancellationToken), device.itemId, DateTimeOffset.UtcNow));
            }
            deviceIndex++;
        }

        return results;
    }

    /// <summary>
    /// Only Functional maps to the functional name. Every other value, Stress included, falls to
    /// the stress name.
    /// </summary>
    private string GetTestName(VideoAdapterDiagnosticType diagnosticType)
    {
        return diagnosticType switch
        {
            VideoAdapterDiagnosticType.Functional => "Video -Functional Tests",
            _ => "Video -Stress Tests"
        };
    }

    /// <summary>
    /// Any value other than Functional maps to the stress name.
    /// </summary>
    private string GetTestName(CudaDiagnosticType diagnosticType)
    {
        return diagnosticType switch
        {
            CudaDiagnosticType.Functional => "CUDA - functional Test",
            _ => "CUDA - stress Test"
        };
    }

    /// <summary>
    /// Gives the progress TestKey. Any value other than Functional maps to the stress key.
    /// </summary>
    private string GetTestKey(VideoAdapterDiagnosticType diagnosticType)
    {
        return diagnosticType switch
        {
            VideoAdapterDiagnosticType.Functional => "idiag.video.functional.test",
            _ => "idiag.video.stress.test"
        };
    }

    /// <summary>
    /// Any value other than Functional maps to the CUDA stress key.
    /// </summary>
    private string GetTestKey(CudaDiagnosticType diagnosticType)
    {
        return diagnosticType switch
        {
            CudaDiagnosticType.Functional => "idiag.cuda.functional.test",
            _ => "idiag.cuda.stress.test"
        };
    }

    /// <summary>
    /// Entry point for CUDA diagnostics. It calls GetDeviceStatus with its default trailing
    /// arguments and, unlike the video path, has no separate branch for driver install errors.
    /// </summary>
    [DiagnosticMethod]
    private async Task<List<DiagnosticsDatatypeItem<CudaDiagnosticResult>>> RunCudaDiagAsync(List<string> itemIDs, CudaDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
    {
        var diagnosticType = arguments.GetDiagnosticType();
        var diagnosticId = new CudaDiagnosticResult().Metadata.GetDatatypeGuid();
        // The device class and flag arguments are left to the defaults of GetDeviceStatus.
        var validDevices = GetDeviceStatus(diagnosticId, itemIDs, progress, GetTestName(diagnosticType), GetTestKey(diagnosticType));
        if (!validDevices.Any())
        {
            return [];
        }

        //Reset progress for every run.
        lastOverallProgressReportedCuda = 0;
        _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

        var results = new List<DiagnosticsDatatypeItem<CudaDiagnosticResult>>();
        var deviceIndex = 1;
        var totalDeviceCount = validDevices.Count();

        foreach (var device in validDevices)
        {
            // Only IsValid decides whether the device runs. An invalid device gets a no-device
            // update whose overall progress is its share of the device count.
            if (device.IsValid)
            {
                results.Add(new DiagnosticsDatatypeItem<CudaDiagnosticResult>(await RunCudaTestAsync(arguments, device.itemId, progress, deviceIndex, totalDeviceCount, cancellationToken), device.itemId, DateTimeOffset.UtcNow));
            }
            else
            {
                //No valid device, No driver installed - Progress update
                SendNoDeviceProgressUpdate(progress, GetTestName(diagnosticType), GetTestKey(diagnosticType), device.itemId, (int)((deviceIndex * 100.0) / totalDeviceCount));
            }
            // deviceIndex is 1-based, so it equals totalDeviceCount on the last device, which is
            // what the runner's finally block checks.
            deviceIndex++;
        }

        return results;
    }

    /// <summary>
    /// Only Item1, the group name, is read by the runners. Item2 differs from GetTestKey by its
    /// trailing dot.
    /// </summary>
    private Tuple<string, string> GenerateTypeAndTestKey(CudaDiagnosticType diagnosticType)
    {
        return (diagnosticType == CudaDiagnosticType.Functional)
            ? new Tuple<string, string>(CudaFunctionalName, "idiag.cuda.functional.test.")
            :new Tuple<string, string>(CudaStressName, "idiag.cuda.stress.test.");
    }

    /// <summary>
    /// Item1 is the video group name that RunVideoTestAsync passes to GetDiagnostics.
    /// </summary>
    private Tuple<string, string> GenerateTypeAndTestKey(VideoAdapterDiagnosticType diagnosticType)
    {
        return (diagnosticType == VideoAdapterDiagnosticType.Functional)
            ? new Tuple<string, string>(VideoFunctionalName, "idiag.video.functional.test.")
            :new Tuple<string, string>(VideoStressName, "idiag.video.stress.test.");
    }

    /// <summary>
    /// Runs every selected video subtest for one device and combines the status strings into one
    /// result. The result starts as a failure with iteration 1 of 1 and changes only once statuses
    /// have been evaluated. The single ProgressUpdate is mutated throughout, and each Report
    /// receives a clone so receivers get a snapshot.
    /// </summary>
    private async Task<VideoAdapterDiagnosticResult> RunVideoTestAsync(VideoAdapterDiagnosticArguments arguments, string itemId, IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
    {
        var diagnosticType = arguments.GetDiagnosticType();
        var result = new VideoAdapterDiagnosticResult
        {
            DiagnosticType = diagnosticType,
            OverallResult = new DiagnosticResult
            {
                Iteration = 1,
                TotalIterations = 1,
                Result = false,
                ResultString = string.Empty
            }
        };

        var progressData = new ProgressUpdate
        {
            OverallProgress = 0,
            StatusCode = string.Empty,
            TestName = GetTestName(diagnosticType),
            TestKey = GetTestKey(diagnosticType),
            Progress = 0,
            ErrorCodeDescription = string.Empty,
            StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
            Duration = null,
            Result = ResultType.NotStarted,
            ResultKey = GetMappedResultKey(ResultType.NotStarted),
            DeviceId = itemId
        };
        // The work runs on a thread-pool task. The token passed to Task.Run only stops the task
        // from starting if it is already cancelled; after that, cancellation reaches the wrapper
        // through the registration below.
        return await Task.Run(async () =>
        {
            // While this registration lives, cancelling the token sets the wrapper's cancel flag.
            // The using declaration disposes it when the lambda exits.
            using var cancelRegistration = cancellationToken.Register(() =>
            {
                VideoAdapterDiagWrapper.SetCancelFlag(true);
            });
            // Both objects are created before the try block. The finally block calls Show and
            // RestoreRotation on them, so this happens on every exit path, exceptions included.
            var taskbar = new Taskbar();
            var pnpDeviceId = GetPnpDeviceId(itemId);
            var autoRotation = new AutoRotationOff(_log);
            try
            {
                //Using below if checkcondition to avoid FindBugs ERROR - NP_ALWAYS_NULL
                progress?.Report(progressData.Clone());
                // The initial report, made just before this log line, carries NotStarted with 0%
                // progress.
                _log.Debug($"{nameof(VideoAdapterDiagnostic)}: Starting execution of {nameof(RunVideoTestAsync)}: {progressData.OverallProgress}% done");

                var testTypeName = GenerateTypeAndTestKey(diagnosticType).Item1;
                var executedSubTestStatus = new List<string>();
                if (_uiEngineInterfaceProxy is not null)
                {
                    // Gets the device's full test list for the group named by
                    // GenerateTypeAndTestKey.
                    List<DIAGNOSTIC_INFO> testsToRun = VideoAdapterDiagWrapper.GetDiagnostics(testTypeName, COMMODITY_TYPE.COMMODITY_VIDEO_ADAPTER, pnpDeviceId);
                    // When SubTests is non-empty, only the requested subtests that the filter
                    // accepts are run. When it is null or empty, the full list minus the GSync and
                    // FreeSync entries is run.
                    if (arguments.SubTests?.Count > 0)
                    {
                        // The filter receives the device list, the main diagnostics list, the
                        // progress sink and the same executedSubTestStatus list that the loop
                        // below appends to.
                        var subTestFilter = new VideoSubTestFilter(this, VideoAdapterDiagWrapper.GetDiagnostics(testTypeName, COMMODITY_TYPE.COMMODITY_VIDEO_ADAPTER, pnpDeviceId), VideoAdapterDiagWrapper.GetMainDiagnostics(testTypeName, COMMODITY_TYPE.COMMODITY_VIDEO_ADAPTER), progress, executedSubTestStatus);
                        // The list is rebuilt from the filter's answers, in the order of
                        // arguments.SubTests. Requests for which CanSubTestRun returns null are
                        // left out.
                        testsToRun = [];
                        foreach (var subTest in arguments.SubTests)
                        {
                            //Update progress Test Key
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            // StartTime and TestKey are set before the clone is made, so whatever
                            // progress the filter sends carries the requested key.
                            progressData.TestKey = subTest.Key;
                            DIAGNOSTIC_INFO subTestToRun = subTestFilter.CanSubTestRun(subTest.Key,
                                                                                           progressData.Clone());
                            if (subTestToRun is not null)
                            {
                                testsToRun.Add(subTestToRun);
                            }
                        }
                    }
                    else
                    {
                        testsToRun = VideoAdapterDiagWrapper.GetDiagnostics(testTypeName, COMMODITY_TYPE.COMMODITY_VIDEO_ADAPTER, pnpDeviceId);

                        // List.Remove drops the first matching entry and does nothing when there
                        // is no match.
                        testsToRun.Remove(VideoAdapterDiagWrapper.GetGSyncInfo());
                        testsToRun.Remove(VideoAdapterDiagWrapper.GetFreeSyncInfo());
                    }

                    // A 1-based count of subtests started, used for the progress arithmetic and
                    // for spotting the last subtest.
                    var subTestNum = 0;
                    foreach (DIAGNOSTIC_INFO subtest in testsToRun)
                    {
                        var testFinalResult = string.Empty;
                        progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                        progressData.TestName = subtest?.DiagTestName;
                        progressData.TestKey = subtest?.DiagTestKey;
                        progressData.StatusCode = subtest?.DiagId;
                        progressData.REKey = subtest.REKey;
                        _log.Debug($"{nameof(VideoAdapterDiagnostic)}:{progressData.TestKey} REKey : {progressData.REKey}");

                        _log.Debug($"Running test {subtest.SubTestId} Test Name {progressData.TestName} {progressData.TestKey}");
                        subTestNum++;
                        progressData.Progress = 0;
                        // Reports 0% for the subtest before it is invoked.
                        progress?.Report(progressData.Clone());
                        var subTestParams = new List<SubTestParam>();

                        if (arguments.SubTests?.Count > 0)
                        {
                            // SingleOrDefault throws InvalidOperationException if two requested
                            // subtests share a key. That exception lands in the generic catch and
                            // the device is marked Error.
                            var requestedSubTest = arguments.SubTests?.SingleOrDefault(x => x.Key == subtest.DiagTestKey);
                            requestedSubTest?.Parameters?.ForEach(parameter =>
                            {
                                _log.Debug($"SubTest Parameter {parameter.Name}: {parameter.Value}");
                                // Parameter names and values are upper-cased before they are sent.
                                // Null parameters or values stay null through the null-conditional
                                // calls.
                                subTestParams.Add(new SubTestParam
                                {
                                    Name = parameter?.Name?.ToUpper(),
                                    Value = parameter?.Value?.ToUpper()
                                });
                            });
                        }

                        // The subtest id is cast to ushort, which keeps only its low 16 bits.
                        // Parameters are sent only when specific subtests were requested.
                        await _uiEngineInterfaceProxy.InvokeUI(IdmName, (ushort)subtest.SubTestId, pnpDeviceId, subTestParams, cancellationToken);
                        // Polls once a second until GetTestStatus returns a non-blank string. The
                        // delay does not take the token, so the loop ends only on a status or an
                        // exception thrown by the proxy.
                        do
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1));
                            testFinalResult = await _uiEngineInterfaceProxy.GetTestStatus();
                        } while (string.IsNullOrWhiteSpace(testFinalResult));
                        _log.Debug($"VideoAdapterDiagnostic: <<<<**** testFinalResult: {testFinalResult} ****>>>>");
                        // Subtracting two protobuf Timestamps yields a Duration.
                        progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                        progressData.Progress = 100;
                        // Integer division truncates. With 3 subtests each step is 100 / 3 = 33,
                        // so the last subtest gives 99. With 2 devices, device 1 reports 0 + 99 /
                        // 2 = 49, and device 2 reports 49 + 49 = 98.
                        var subTestProgress = subTestNum * (100 / testsToRun.Count());
                        progressData.OverallProgress = lastOverallProgressReported + subTestProgress / totalDeviceCount;
                        // On the last subtest of the last device, when the arithmetic has not
                        // reached 100, the report made below is marked completed.
                        if (subTestNum == testsToRun.Count())
                        {
                            if (deviceIndex >= totalDeviceCount &&
                                progressData.OverallProgress != 100)
                            {
                                //Manual update since the overall progress not maching the 100 occasionally. - Manual 100% update
                                progressData.IsDiagnosticCompleted = true;
                            }
                        }
                        // Each raw status string is kept, and EvaluateOverallResult later turns
                        // the list into the overall result string and flag.
                        executedSubTestStatus.Add(testFinalResult);
                        progressData.Result = GetMappedResultType(testFinalResult);
                        progressData.ResultKey = testFinalResult;
                        progress?.Report(progressData.Clone());
                    }
                    //Update overall progress of multiple video device
                    lastOverallProgressReported = progressData.OverallProgress;
                    // An empty status list means no subtest ran, for instance when the filter
                    // rejected every request. The device is then reported as NoDeviceFound, and
                    // the baseline is moved to its device share, for example device 1 of 2 gives
                    // 50.
                    if (executedSubTestStatus.Count != 0)
                    {
                        (result.OverallResult.ResultString, bool status) = EvaluateOverallResult(executedSubTestStatus);
                        result.OverallResult.Result = status;
                    }
                    else
                    {
                        //No valid device
                        progressData.Result = ResultType.NoDeviceFound;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);

                        //Update progress
                        lastOverallProgressReported = (int?)((deviceIndex * 1.0 / totalDeviceCount) * 100);
                        //Manual complete update is required
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());

                        (result.OverallResult.ResultString, bool status) = EvaluateOverallResult([progressData.ResultKey]);
                        result.OverallResult.Result = status;
                    }
                }
                else
                {
                    // A missing proxy becomes an ordinary exception, so the generic catch records
                    // the device as Error.
                    throw new Exception("Cannot connect to UIEngine");
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                // Only cancellation tied to this call's token counts as UserAborted, and the error
                // flag is not set. Any other OperationCanceledException goes to the generic catch.
                progressData.Result = ResultType.UserAborted;
                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                //Update progress
                lastOverallProgressReported = (int?)((deviceIndex * 1.0 / totalDeviceCount) * 100);

                (result.OverallResult.ResultString, bool status) = EvaluateOverallResult([progressData.ResultKey]);
                result.OverallResult.Result = status;
                _log.Error(ErrorMessage).Debug($"{ex}");
            }
            catch (Exception ex)
            {
                // Sets the error flag so that the finally block sends a completed Error update at
                // the baseline progress.
                progressData.Result = ResultType.Error;
                progressData.ResultKey = GetMappedResultKey(progressData.Result);
                //Update progress
                lastOverallProgressReported = (int?)((deviceIndex * 1.0 / totalDeviceCount) * 100);
                hasExceptionOccured = true;

                (result.OverallResult.ResultString, bool status) = EvaluateOverallResult([progressData.ResultKey]);
                result.OverallResult.Result = status;
                _log.Error(ErrorMessage).Debug($"{ex}");
            }
            finally
            {
                // On the last device, without an error, overall progress is forced to 100 and
                // marked completed whenever the arithmetic fell short. For example, 98 becomes
                // 100, and this also applies after a user abort.
                if (deviceIndex == totalDeviceCount && progressData.OverallProgress != 100 && !hasExceptionOccured)
                {
                    //Manual update since the overall progress not maching the 100 occasionally. - Manual 100% update
                    progressData.IsDiagnosticCompleted = true;
                    progressData.OverallProgress = 100;
                    progress?.Report(progressData.Clone());
                }

                if (hasExceptionOccured)
                {
                    // The Error update reports the device share of progress, for example 50 for
                    // device 2 of 4.
                    progressData.OverallProgress = lastOverallProgressReported;
                    progressData.Result = ResultType.Error;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    //Manual complete update is required
                    progressData.IsDiagnosticCompleted = true;
                    progress?.Report(progressData.Clone());
                }

                // Cleared so the next device starts without the flag.
                hasExceptionOccured = false;
                _log.Info($"{nameof(VideoAdapterDiagnostic)}: Completed execution of {nameof(RunVideoTestAsync)}: {progressData.OverallProgress}% done with result {progressData.Result}");

                // Runs on every exit path, after the final progress updates.
                taskbar.Show();
                autoRotation.RestoreRotation();
            }
            return result;
        }
        , cancellationToken).ConfigureAwait(false);
    }

     /// <summary>
     /// Runs the CUDA subtests for one device, following the video runner with several differences.
     /// No subtest parameters are sent, and GSync or FreeSync entries are not removed. Subtest
     /// progress also arrives through TestProgressChanged events, and overall progress is neither
     /// offset by the baseline nor divided by the device count. At the end, the UI engine is
     /// terminated through _dm instead of restoring the taskbar and rotation.
     /// </summary>
     private async Task<CudaDiagnosticResult> RunCudaTestAsync(CudaDiagnosticArguments arguments, string itemId, IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
    {
        var result = new CudaDiagnosticResult
        {
            DiagnosticType = arguments.GetDiagnosticType(),
            OverallResult = new DiagnosticResult
            {
                Iteration = 1,
                TotalIterations = 1,
                Result = false,
                ResultString = string.Empty
            }
        };

        var progressData = new ProgressUpdate
        {
            OverallProgress = 0,
            StatusCode = string.Empty,
            TestName = GetTestName(result.DiagnosticType),
            TestKey = GetTestKey(result.DiagnosticType),
            Progress = 0,
            ErrorCodeDescription = string.Empty,
            StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
            Duration = null,
            Result = ResultType.NotStarted,
            ResultKey = GetMappedResultKey(ResultType.NotStarted),
            DeviceId = itemId
        };

        // The token only prevents the task from starting if it is already cancelled, while the
        // registration below forwards later cancellation to the wrapper.
        return await Task.Run(async () =>
            {
                using var cancelRegistration = cancellationToken.Register(() =>
                {
                    VideoAdapterDiagWrapper.SetCancelFlag(true);
                });
                var pnpDeviceId = GetPnpDeviceId(itemId);
                try
                {
                    //Using below if checkcondition to avoid FindBugs ERROR - NP_ALWAYS_NULL
                    progress?.Report(progressData.Clone());
                    _log.Debug($"{nameof(VideoAdapterDiagnostic)}: Starting execution of {nameof(RunCudaTestAsync)}: {progressData.OverallProgress}% done");

                    var testTypeName = GenerateTypeAndTestKey(result.DiagnosticType).Item1;
                    var executedSubTestStatus = new List<string>();
                    if (_uiEngineInterfaceProxy is not null)
                    {
                        // The full device list is run when no subtests are requested.
                        var testsToRun = VideoAdapterDiagWrapper.GetDiagnostics(testTypeName, COMMODITY_TYPE.COMMODITY_VIDEO_ADAPTER, pnpDeviceId);
                        if (arguments.SubTests?.Count > 0)
                        {
                            var subTestFilter = new VideoSubTestFilter(this, VideoAdapterDiagWrapper.GetDiagnostics(testTypeName, COMMODITY_TYPE.COMMODITY_VIDEO_ADAPTER, pnpDeviceId), VideoAdapterDiagWrapper.GetMainDiagnostics(testTypeName, COMMODITY_TYPE.COMMODITY_VIDEO_ADAPTER), progress, executedSubTestStatus);
                            testsToRun = [];
                            foreach (var subTest in arguments.SubTests)
                            {
                                //Update progress Test Key
                                progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                                progressData.TestKey = subTest.Key;
                                DIAGNOSTIC_INFO subTestToRun = subTestFilter.CanSubTestRun(subTest.Key,
                                                                                           progressData.Clone());
                                if (subTestToRun is not null)
                                {
                                    testsToRun.Add(subTestToRun);
                                }
                            }
                        }

                        // A 1-based count of subtests started, which the progress handler below
                        // captures.
                        var testNum = 0;
                        foreach (DIAGNOSTIC_INFO subTest in testsToRun)
                        {
                            var testFinalResult = string.Empty;
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = subTest.DiagTestName;
                            progressData.TestKey = subTest.DiagTestKey;
                            progressData.StatusCode = subTest.DiagId;
                            progressData.REKey = subTest.REKey;
                            _log.Debug($"{nameof(VideoAdapterDiagnostic)}:{progressData.TestKey} REKey : {progressData.REKey}");
                            testNum++;
                            progressData.Progress = 0;
                            progress?.Report(progressData.Clone());

                            // The handler captures testNum and progressData and reports only
                            // values strictly between 0 and 100. For example, with 4 tests,
                            // testNum 2 and 50% progress, overall progress is (1 * 100 + 50) / 4 =
                            // 37.
                            void HandleProgressChanged(object sender, int progressPercent)
                            {
                                if (progressPercent > 0 && progressPercent < 100)
                                {
                                    {
                                        progressData.Progress = progressPercent;
                                        progressData.OverallProgress = ((testNum - 1) * 100 + progressPercent) /
                                                                       testsToRun.Count;
                                        progress?.Report(progressData.Clone());
                                    }
                                }
                            }
                            // Subscribed before the subtest is invoked, so that progress events
                            // raised while it runs reach the handler.
                            _uiEngineInterfaceProxy.TestProgressChanged += HandleProgressChanged;
                            // The list stays empty, so CUDA subtests receive no parameters.
                            var subTestParams = new List<SubTestParam>();

                            // The subtest id is cast to ushort, which keeps its low 16 bits.
                            await _uiEngineInterfaceProxy.InvokeUI(IdmName, (ushort)subTest.SubTestId, pnpDeviceId, subTestParams, cancellationToken);
                            // Polls once a second until a non-blank status arrives. The delay does
                            // not observe the token.
                            do
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1));
                                testFinalResult = await _uiEngineInterfaceProxy.GetTestStatus();
                            } while (string.IsNullOrWhiteSpace(testFinalResult));
                            // Detaches the handler once a status has been received.
                            _uiEngineInterfaceProxy.TestProgressChanged -= HandleProgressChanged;
                            _log.Debug($"VideoAdapterDiagnostic: <<<<**** testFinalResult: {testFinalResult} ****>>>>");
                            progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                            progressData.Progress = 100;
                            // With 3 tests this gives 33, 66 and 99. The finally block raises the
                            // last device to 100.
                            progressData.OverallProgress = testNum * (100 / testsToRun.Count);
                            if (testNum == testsToRun.Count)
                            {
                                if (deviceIndex >= totalDeviceCount &&
                                    progressData.OverallProgress != 100)
                                {
                                    //Manual update since the overall progress not maching the 100 occasionally. - Manual 100% update
                                    progressData.IsDiagnosticCompleted = true;
                                }
                            }
                            executedSubTestStatus.Add(testFinalResult);
                            progressData.Result = GetMappedResultType(testFinalResult);
                            progressData.ResultKey = testFinalResult;
                            progress?.Report(progressData.Clone());
                        }
                        //Update overall progress of multiple video device
                        lastOverallProgressReported = progressData.OverallProgress;
                        // No statuses means no subtest ran, so the device is reported as
                        // NoDeviceFound and marked completed.
                        if (executedSubTestStatus.Count != 0)
                        {
                            (result.OverallResult.ResultString, bool status) = EvaluateOverallResult(executedSubTestStatus);
                            result.OverallResult.Result = status;
                        }
                        else
                        {
                            //No valid device
                            progressData.Result = ResultType.NoDeviceFound;
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);

                            //Update progress
                            lastOverallProgressReported = (int?)((deviceIndex * 1.0 / totalDeviceCount) * 100);
                            //Manual complete update is required
                            progressData.IsDiagnosticCompleted = true;
                            progress?.Report(progressData.Clone());

                            (result.OverallResult.ResultString, bool status) = EvaluateOverallResult([progressData.ResultKey]);
                            result.OverallResult.Result = status;
                        }
                    }
                    else
                    {
                        // A missing proxy is handled by the generic catch as an Error result.
                        throw new Exception("Cannot connect to UIEngine");
                    }
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                {
                    progressData.Result = ResultType.UserAborted;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    //Update progress
                    lastOverallProgressReported = (int?)((deviceIndex * 1.0 / totalDeviceCount) * 100);

                    (result.OverallResult.ResultString, bool status) = EvaluateOverallResult([progressData.ResultKey]);
                    result.OverallResult.Result = status;
                    _log.Error(ErrorMessage).Debug($"{ex}: {progressData.ResultKey}");
                }
                catch (Exception ex)
                {
                    // Sets the error flag, which makes the finally block send a completed Error
                    // update.
                    progressData.Result = ResultType.Error;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    //Update progress
                    lastOverallProgressReported = (int?)((deviceIndex * 1.0 / totalDeviceCount) * 100);
                    hasExceptionOccured = true;

                    (result.OverallResult.ResultString, bool status) = EvaluateOverallResult([progressData.ResultKey]);
                    result.OverallResult.Result = status;
                    _log.Error(ErrorMessage).Debug($"{ex}: {progressData.ResultKey}");
                }
                finally
                {
                    // On the last device, when no error occurred, overall progress is forced to
                    // 100 and marked completed whenever it fell short.
                    if (deviceIndex == totalDeviceCount &&
                        progressData.OverallProgress != 100 && hasExceptionOccured is false)
                    {
                        //Manual update since the overall progress not maching the 100 occasionally. - Manual 100% update
                        progressData.IsDiagnosticCompleted = true;
                        progressData.OverallProgress = 100;
                        progress?.Report(progressData.Clone());
                    }

                    if (hasExceptionOccured)
                    {
                        // The Error update reports the progress last stored in
                        // lastOverallProgressReported.
                        progressData.OverallProgress = lastOverallProgressReported;
                        progressData.Result = ResultType.Error;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        //Manual complete update is required
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                    }

                    // Cleared so the flag does not affect the next device's run.
                    hasExceptionOccured = false;
                    _log.Info($"{nameof(VideoAdapterDiagnostic)}: Completed execution of {nameof(RunCudaTestAsync)}: {progressData.OverallProgress}% done with result {progressData.Result}");

                    // Runs after every CUDA device run, successful or not, and does nothing while
                    // _dm is null.
                    _dm?.TerminateUIEngine();
                }

                return result;
            }
            , cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True only when the device has a group list that contains either CUDA group name, compared
    /// ignoring case. A null list gives false.
    /// </summary>
    private bool DoesDeviceSupportCuda(string id)
    {
        var testGroupNames = VideoAdapterDiagWrapper.GetTestGroupNames(id);
        return testGroupNames != null && (testGroupNames.Contains(CudaFunctionalName, StringComparer.OrdinalIgnoreCase) || testGroupNames.Contains(CudaStressName, StringComparer.OrdinalIgnoreCase));
    }
}
