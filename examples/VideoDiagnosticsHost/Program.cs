// The host example: does the agent's part, and no more. Creates the agent and the plug-in, starts
// the plug-ins with a DiagnosticManager, then collects the telemetry, lists the items and their
// diagnostic types and runs every supported diagnostic; or, with arguments, runs one diagnostic:
//   video|cuda functional|stress [subtestKey[:NAME=VALUE[,NAME=VALUE]...]]...
// Ctrl+C cancels the running diagnostic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.GalveVex.Client.Framework.Common.Interfaces;
using Torritix.GalveVex.Common.Utilities.Extensions;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Diagnostics.DiagnosticManager;
using Torritix.GalveVex.Plugins;
using UIEngine;

internal static class Program
{
    /// <summary>
    /// The datatype GUIDs of the two result types, read from the metadata of a new result object.
    /// They choose which items GetItemIds returns, and RunAll passes them to
    /// IsSupportedDiagnosticType.
    /// </summary>
    private static readonly Guid VideoId = new VideoAdapterDiagnosticResult().Metadata.GetDatatypeGuid();
    private static readonly Guid CudaId = new CudaDiagnosticResult().Metadata.GetDatatypeGuid();

    private static async Task<int> Main(string[] args)
    {
        var agent = new Agent();
        // The plug-in is built with the agent. StartPlugins below is called once, with both the
        // plug-in and the manager, before any item query or diagnostic run in this method.
        var plugin = new VideoAdapterDiagnostic(agent);
        var diagnosticManager = new DiagnosticManager();
        agent.PluginManager.StartPlugins(plugin, diagnosticManager);

        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting e.Cancel keeps the process alive after Ctrl+C. The token is cancelled
            // instead, so the running diagnostic can stop, "Cancelled." is printed and the exit
            // code is 1.
            e.Cancel = true;
            cancellation.Cancel();
        };

        try
        {
            if (args.Length == 0)
            {
                await RunAll(plugin, diagnosticManager, cancellation.Token);
                return 0;
            }

            // Exit code 2 covers fewer than two arguments, an unknown commodity or an unknown
            // type. For example, "cuda benchmark" gives 2. Every argument after the second is
            // taken as a subtest.
            if (args.Length < 2 || !(args[0] is "video" or "cuda") || !(args[1] is "functional" or "stress"))
            {
                Console.Error.WriteLine("usage: VideoDiagnosticsHost [video|cuda functional|stress [subtestKey[:NAME=VALUE[,NAME=VALUE]...]]...]");
                return 2;
            }

            // Each extra argument becomes one SubTest, in order. With no extra arguments the list
            // is empty, not null. In RunAll the subtests are null instead.
            var subTests = args.Skip(2).Select(ParseSubTest).ToList();
            // The check above leaves only "functional" as the other possible value.
            var stress = args[1] == "stress";
            if (args[0] == "video")
            {
                // Every item of the video datatype is passed. Unlike RunAll, no
                // IsSupportedDiagnosticType filter is applied here.
                await RunVideo(plugin, diagnosticManager, plugin.GetItemIds(VideoId), stress ? VideoAdapterDiagnosticType.Stress : VideoAdapterDiagnosticType.Functional, subTests, cancellation.Token);
            }
            else
            {
                await RunCuda(plugin, diagnosticManager, plugin.GetItemIds(CudaId), stress ? CudaDiagnosticType.Stress : CudaDiagnosticType.Functional, subTests, cancellation.Token);
            }

            // The exit code is 0 whatever the results say. Only bad usage (2) and cancellation (1)
            // change it, and any other exception escapes Main.
            return 0;
        }
        catch (OperationCanceledException)
        {
            // This is reached for an OperationCanceledException from any awaited run, including a
            // TaskCanceledException, which derives from it.
            Console.WriteLine("Cancelled.");
            return 1;
        }
    }

    /// <summary>
    /// The steps run in this order: collect records, list items and their types, then Video
    /// Functional, Video Stress, CUDA Functional, CUDA Stress. Each run is awaited before the next
    /// starts, so a cancellation stops all the runs after it.
    /// </summary>
    private static async Task RunAll(VideoAdapterDiagnostic plugin, DiagnosticManager diagnosticManager, CancellationToken cancellationToken)
    {
        foreach (var record in plugin.CollectData(cancellationToken))
        {
            Console.WriteLine($"Record {record.InstanceId}: {record.Data}");
        }

        // Items are queried once and reused for all four runs and for the type listing.
        var videoItems = plugin.GetItemIds(VideoId);
        var cudaItems = plugin.GetItemIds(CudaId);
        Console.WriteLine($"Video items: {string.Join(", ", videoItems)}");
        Console.WriteLine($"CUDA items: {string.Join(", ", cudaItems)}");
        foreach (var item in videoItems)
        {
            // Each type is printed with its enum's name, e.g. "VideoAdapterDiagnosticType.Stress",
            // because the list holds Enum values that may come from different enum types.
            Console.WriteLine($"Types of {item}: {string.Join(", ", plugin.GetSupportedDiagnosticTypes(item).Select(t => $"{t.GetType().Name}.{t}"))}");
        }

        foreach (var type in new[] { VideoAdapterDiagnosticType.Functional, VideoAdapterDiagnosticType.Stress })
        {
            // If no item supports the type, the filtered list is empty but the run is still made,
            // and its header shows no items. Subtests are null here.
            await RunVideo(plugin, diagnosticManager, videoItems.Where(item => plugin.IsSupportedDiagnosticType(VideoId, item, type)).ToList(), type, null, cancellationToken);
        }

        foreach (var type in new[] { CudaDiagnosticType.Functional, CudaDiagnosticType.Stress })
        {
            await RunCuda(plugin, diagnosticManager, cudaItems.Where(item => plugin.IsSupportedDiagnosticType(CudaId, item, type)).ToList(), type, null, cancellationToken);
        }
    }

    private static Task RunVideo(VideoAdapterDiagnostic plugin, DiagnosticManager diagnosticManager, List<string> items, VideoAdapterDiagnosticType type, List<SubTest> subTests, CancellationToken cancellationToken)
    {
        // Each run gets a new uiEngineServerInterfaces, so no state held by one UI engine object
        // carries into the next run.
        var arguments = new VideoAdapterDiagnosticArguments(type) { UiEngineInterfaceProxy = new uiEngineServerInterfaces(), SubTests = subTests };
        return Run<VideoAdapterDiagnosticResult>(plugin, diagnosticManager, items, arguments, $"Video {type}", cancellationToken);
    }

    private static Task RunCuda(VideoAdapterDiagnostic plugin, DiagnosticManager diagnosticManager, List<string> items, CudaDiagnosticType type, List<SubTest> subTests, CancellationToken cancellationToken)
    {
        var arguments = new CudaDiagnosticArguments(type) { UiEngineInterfaceProxy = new uiEngineServerInterfaces(), SubTests = subTests };
        return Run<CudaDiagnosticResult>(plugin, diagnosticManager, items, arguments, $"CUDA {type}", cancellationToken);
    }

    /// <summary>
    /// The arguments are typed as object, and TResult alone fixes the result type that is expected
    /// back. The name is used only for the header line.
    /// </summary>
    private static async Task Run<TResult>(VideoAdapterDiagnostic plugin, DiagnosticManager diagnosticManager, List<string> items, object arguments, string name, CancellationToken cancellationToken)
    {
        Console.WriteLine($"== {name} on {string.Join(", ", items)}");
        var results = await diagnosticManager.RunDiagnosticAsync<TResult>(plugin, items, arguments, new ConsoleProgress(), cancellationToken);
        foreach (var result in results)
        {
            Console.WriteLine($"Result {result.ItemId}: {result.Data}");
        }
    }

    /// <summary>
    /// key[:NAME=VALUE[,NAME=VALUE]...]
    /// </summary>
    private static SubTest ParseSubTest(string text)
    {
        // The text is split only at the first ':', so parameter values may contain ':'. A key with
        // no ':' gives null Parameters. Each parameter is split at its first '=', and one without
        // '=' gets an empty Value. Commas always split, so a value cannot hold ','. For example,
        // "7:A=1,B" gives Key "7" with A="1" and B="". "7:" gives one parameter whose Name and
        // Value are both empty.
        var parts = text.Split(new[] { ':' }, 2);
        return new SubTest
        {
            Key = parts[0],
            Parameters = parts.Length < 2 ? null : parts[1].Split(',').Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new SubTestParameter { Name = p[0], Value = p.Length > 1 ? p[1] : string.Empty }).ToList()
        };
    }

    private class ConsoleProgress : IProgress<ProgressUpdate>
    {
        public void Report(ProgressUpdate update)
        {
            // Each update prints one line, with " completed" appended only when
            // IsDiagnosticCompleted is set.
            Console.WriteLine($"Progress {update.DeviceId} {update.TestKey}: {update.Progress}% (overall {update.OverallProgress}%) {update.ResultKey}{(update.IsDiagnosticCompleted ? " completed" : string.Empty)}");
        }
    }
}
