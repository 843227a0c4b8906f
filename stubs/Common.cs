// Stand-in for the agent SDK's common types: datatype metadata, the collected-record format, the
// commodity types and the diagnostics' arguments.
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Torritix.GalveVex.Metadata;
using UIEngine;

namespace Torritix.GalveVex.Metadata
{
    /// <summary>
    /// A datatype's GUID.
    /// </summary>
    public class DatatypeMetadata
    {
        public DatatypeMetadata(Guid datatypeGuid)
        {
            DatatypeGuid = datatypeGuid;
        }

        public Guid DatatypeGuid { get; }
    }

    public static class VideoAdapterDiagnosticInfo
    {
        public static readonly Guid Guid = new Guid("10f4ef74-9934-4e1b-b9f5-f7b6e14094da");
    }
}

namespace Torritix.GalveVex.Common.Utilities.Extensions
{
    public static class DatatypeMetadataExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.DatatypeGuid;
    }
}

namespace Torritix.GalveVex.Common
{
    /// <summary>
    /// One collected record: the datatype, the instance id and the data as JSON.
    /// </summary>
    public class CommodityDataCommonFormat
    {
        public Guid DatatypeGuid { get; private set; }
        public string InstanceId { get; private set; }
        public string Data { get; private set; }

        /// <summary>
        /// The caller's flag, kept as given.
        /// </summary>
        public bool Flag { get; private set; }

        public static CommodityDataCommonFormat GetCommonType<T>(DatatypeMetadata metadata, T data, string instanceId, bool flag) where T : IMessage
        {
            return new CommodityDataCommonFormat
            {
                DatatypeGuid = metadata.DatatypeGuid,
                InstanceId = instanceId,
                Data = JsonFormatter.Default.Format(data),
                Flag = flag
            };
        }
    }
}

namespace Torritix.GalveVex.Common.Utilities.Helpers
{
    public enum COMMODITY_TYPE
    {
        COMMODITY_VIDEO_ADAPTER,
        Video = COMMODITY_VIDEO_ADAPTER
    }
}

namespace Torritix.GalveVex.DiagnosticResults
{
    public partial class VideoAdapterDiagnosticResult
    {
        public DatatypeMetadata Metadata { get; } = new DatatypeMetadata(new Guid("c6da20ee-25b4-40cc-b828-5c63ce9c323e"));
    }

    public partial class CudaDiagnosticResult
    {
        public DatatypeMetadata Metadata { get; } = new DatatypeMetadata(new Guid("d676e698-529c-4bc1-b97c-b0316afd8e6d"));
    }

    /// <summary>
    /// A diagnostic's arguments: its type, the UI engine that shows the tests and the subtests asked
    /// for (none: all).
    /// </summary>
    public class DiagnosticArguments<T> where T : struct, Enum
    {
        private readonly T _diagnosticType;

        public DiagnosticArguments(T diagnosticType)
        {
            _diagnosticType = diagnosticType;
        }

        public T GetDiagnosticType() => _diagnosticType;

        public uiEngineServerInterfaces UiEngineInterfaceProxy { get; set; }

        public List<SubTest> SubTests { get; set; }
    }

    public class VideoAdapterDiagnosticArguments : DiagnosticArguments<VideoAdapterDiagnosticType>
    {
        public VideoAdapterDiagnosticArguments(VideoAdapterDiagnosticType diagnosticType) : base(diagnosticType)
        {
        }
    }

    public class CudaDiagnosticArguments : DiagnosticArguments<CudaDiagnosticType>
    {
        public CudaDiagnosticArguments(CudaDiagnosticType diagnosticType) : base(diagnosticType)
        {
        }
    }

    public class SubTest
    {
        public string Key { get; set; }
        public List<SubTestParameter> Parameters { get; set; }
    }

    public class SubTestParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
