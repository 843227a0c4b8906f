/*
 * Answers, for each sub test key, whether that sub test can run, using key lookups built from the
 * supported list and the full diagnostic list. A supported key returns its info straight away. Any
 * other key returns null, appends the mapped not supported result to the shared status list and
 * sends a not supported progress update at 100 percent through the plugin.
 */
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Common.Utilities.BaseClasses;
using Torritix.GalveVex.DiagnosticResults;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.GalveVex.Plugins
{
   // Summary:
   //     Decides whether a sub test can run, based on the list of supported diagnostics,
   //     and reports a not supported result for the ones that cannot.
   public class VideoSubTestFilter
   {
      private VideoAdapterDiagnostic _plugin;
      private Dictionary<string, DIAGNOSTIC_INFO> _supportedDiagnostics;
      private Dictionary<string, DIAGNOSTIC_INFO> _mainDiagList;
      private IProgress<ProgressUpdate> _progress;
      private List<string> _subTestStatusList;

      public VideoSubTestFilter(VideoAdapterDiagnostic plugin, List<DIAGNOSTIC_INFO> supported, List<DIAGNOSTIC_INFO> main, IProgress<ProgressUpdate> progress, List<string> subTestStatusList)
      {
         this._plugin = plugin;
         // ToDictionary throws if two entries share a DiagTestKey, so each list must have unique
         // keys.
         _supportedDiagnostics = supported.ToDictionary(x => x.DiagTestKey);
         _mainDiagList = main.ToDictionary(x => x.DiagTestKey);
         _progress = progress;
         _subTestStatusList = subTestStatusList;
      }

      public DIAGNOSTIC_INFO CanSubTestRun(string subTestKey, ProgressUpdate progressData)
      {
         DIAGNOSTIC_INFO diagnosticInfo;

         if (_supportedDiagnostics.TryGetValue(subTestKey, out diagnosticInfo))
         {
            return diagnosticInfo;
         }

         //load the sub action not supported result.
         string mappedResult = BaseDiagnostic.GetMappedResultKey(ResultType.NotSupported);
         // This is added before the full list is checked, so unknown keys also add a not supported
         // entry.
         _subTestStatusList.Add(mappedResult);

         string message = "NotSupported";
         progressData.Progress = 100;

         //Get the main info from the full diagnostic list.
         if (_mainDiagList.TryGetValue(subTestKey, out diagnosticInfo))
         {
            progressData.TestName = diagnosticInfo.DiagTestName;
            progressData.StatusCode = diagnosticInfo.DiagId;
            progressData.REKey = diagnosticInfo.REKey;
            // With a null plugin no update is sent, but progressData has still been filled in.
            _plugin?.SendNotSupportedProgressUpdate(_progress, progressData.TestName, subTestKey, message, mappedResult);
            return null;
         }

         progressData.TestName = "NotApplicable";
         // The key is in neither list, so the update's result is "NotApplicable", while the status
         // list keeps the mapped not supported key.
         _plugin?.SendNotSupportedProgressUpdate(_progress, progressData.TestName, subTestKey, message, "NotApplicable");
         return null;
      }
   }
}
