/*
 * Declares the GUID that identifies the cable diagnostic, and the result type it produces. The
 * result holds a diagnostic type, an overall pass or fail result, and metadata built from that
 * same GUID. The arguments class carries no state.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Metadata
{
    public static class CableDiagnosticInfo
    {
        /// <summary>
        /// Identifies the cable diagnostic and its result datatype.
        /// </summary>
        public static readonly Guid Guid = new("e752d813-539a-4e90-b960-f49a888921b0");
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    public enum CableDiagnosticType
    {
        Functional = 0,
    }

    public class CableDiagnosticArguments
    {
        public CableDiagnosticType GetDiagnosticType()
        {
            // Functional is the only member of the enum, so every arguments object gives this
            // value.
            return CableDiagnosticType.Functional;
        }
    }

    public class CableDiagnosticResult
    {
        public CableDiagnosticType DiagnosticType { get; set; }

        public DiagnosticResult OverallResult { get; set; } = new();

        /// <summary>
        /// Read-only and built from CableDiagnosticInfo.Guid, so each result is tagged with the
        /// diagnostic's own GUID.
        /// </summary>
        public DatatypeMetadata Metadata { get; } = new(CableDiagnosticInfo.Guid);
    }
}
