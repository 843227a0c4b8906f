/*
 * Checks which item ids the plug-in exposes for each result datatype and which diagnostic types it
 * reports per item. Both follow from the Sample adapters and the groups in the engine's
 * configuration.
 */
using System;
using System.Collections.Generic;
using Torritix.GalveVex.Common.Utilities.Extensions;
using Torritix.GalveVex.DiagnosticResults;
using Xunit;
using static Torritix.GalveVex.Plugins.Tests.TestMachine;

namespace Torritix.GalveVex.Plugins.Tests
{
    public class ItemTests
    {
        /// <summary>
        /// The datatype GUIDs are read from each result type's metadata, so the tests follow
        /// whatever ids those types declare.
        /// </summary>
        private static readonly Guid VideoId = new VideoAdapterDiagnosticResult().Metadata.GetDatatypeGuid();
        private static readonly Guid CudaId = new CudaDiagnosticResult().Metadata.GetDatatypeGuid();

        [Fact]
        public void GetItemIds_GivesEveryAdapterForVideo_OnlyCudaAdaptersForCuda_AndThrowsForAnotherId()
        {
            Sample();
            var plugin = new TestAgent().Plugin;

            Assert.Equal(new[] { Item(A), Item(B), Item(C), Item(D) }, plugin.GetItemIds(VideoId));
            // Only A and D have CUDA rows, so the CUDA datatype lists just those two, in adapter
            // order.
            Assert.Equal(new[] { Item(A), Item(D) }, plugin.GetItemIds(CudaId));
            Assert.Throws<NotSupportedException>(() => plugin.GetItemIds(Guid.NewGuid()));
        }

        [Fact]
        public void SupportedTypes_FollowTheEnginesGroups_NoneForAnUnknownItem_AndAnotherIdIsUnsupported()
        {
            // E is a display adapter with no configuration line, standing for an item the engine
            // does not name.
            Sample().Adapter("Run GPU E", @"PCI\VEN_E");
            var plugin = new TestAgent().Plugin;

            // A has all four groups, and the video types are expected before the CUDA types; D's
            // only group is CUDA - functional.
            Assert.Equal(new List<Enum> { VideoAdapterDiagnosticType.Functional, VideoAdapterDiagnosticType.Stress, CudaDiagnosticType.Functional, CudaDiagnosticType.Stress }, plugin.GetSupportedDiagnosticTypes(Item(A)));
            Assert.Equal(new List<Enum> { CudaDiagnosticType.Functional }, plugin.GetSupportedDiagnosticTypes(Item(D)));
            Assert.Empty(plugin.GetSupportedDiagnosticTypes(Item(@"PCI\VEN_E")));

            // B has a Video - stress line (subtest 11), while D has no video line at all.
            Assert.True(plugin.IsSupportedDiagnosticType(VideoId, Item(B), VideoAdapterDiagnosticType.Stress));
            Assert.False(plugin.IsSupportedDiagnosticType(VideoId, Item(D), VideoAdapterDiagnosticType.Functional));
            Assert.True(plugin.IsSupportedDiagnosticType(CudaId, Item(A), CudaDiagnosticType.Stress));
            Assert.False(plugin.IsSupportedDiagnosticType(CudaId, Item(D), CudaDiagnosticType.Stress));
            // An unknown datatype GUID gives false here, whereas GetItemIds throws for one.
            Assert.False(plugin.IsSupportedDiagnosticType(Guid.NewGuid(), Item(A), VideoAdapterDiagnosticType.Functional));
            Assert.False(plugin.IsSupportedDiagnosticType(VideoId, Item(@"PCI\VEN_E"), VideoAdapterDiagnosticType.Functional));
        }
    }
}
