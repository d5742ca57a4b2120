// Stand-in for the host's SDK: the diagnostic plug-in base class, the progress, result and
// telemetry types, logging, and the exceptions and metadata that plug-ins use.
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf.WellKnownTypes;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Sdk.Metadata
{
    public class DatatypeMetadata(Guid datatypeGuid)
    {
        public Guid DatatypeGuid { get; } = datatypeGuid;
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class MetadataExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.DatatypeGuid;
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class UnavailablePluginDependencyException(string message) : Exception(message)
    {
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Verbose(string message);

        IDtpLog Debug(string message);

        IDtpLog Debug(Exception exception, string message);

        IDtpLog Info(string message);

        IDtpLog Error(string message);
    }

    /// <summary>
    /// Writes each entry to standard error, under the plug-in's log id.
    /// </summary>
    public class StandardErrorLog(string logId) : IDtpLog
    {
        public IDtpLog Verbose(string message) => Write("VERBOSE", message);

        public IDtpLog Debug(string message) => Write("DEBUG", message);

        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message} {exception}");

        public IDtpLog Info(string message) => Write("INFO", message);

        public IDtpLog Error(string message) => Write("ERROR", message);

        private StandardErrorLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{logId}] {level}: {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public class DebugExProperty
    {
        public DebugExProperty(IDtpLog log)
        {
        }
    }
}

namespace Torritix.TechHub.Common
{
    public enum ResultType
    {
        Passed,
        Failed,
        Aborted,
        Cancelled,
        NotPresent,
    }

    public class DiagnosticResult
    {
        public int Iteration { get; set; }

        public int TotalIterations { get; set; }

        public bool Result { get; set; }

        public string ResultString { get; set; } = string.Empty;
    }

    public record ProgressUpdate
    {
        public int OverallProgress { get; set; }

        public int Progress { get; set; }

        public Timestamp? StartTime { get; set; }

        public Duration? Duration { get; set; }

        public string TestName { get; set; } = string.Empty;

        public string TestKey { get; set; } = string.Empty;

        public string DeviceId { get; set; } = string.Empty;

        public ResultType Result { get; set; }

        public string ResultKey { get; set; } = string.Empty;

        public string ErrorCodeDescription { get; set; } = string.Empty;

        public string StatusCode { get; set; } = string.Empty;

        public string REKey { get; set; } = string.Empty;

        public bool IsDiagnosticCompleted { get; set; }
    }

    public class DiagnosticsDatatypeItem<T>(T item, string itemId, DateTimeOffset collectionTime)
    {
        public T Item { get; } = item;

        public string ItemId { get; } = itemId;

        public DateTimeOffset CollectionTime { get; } = collectionTime;
    }

    /// <summary>
    /// One telemetry record: the datatype, the instance and the item as JSON.
    /// </summary>
    public class CommodityDataCommonFormat
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

        public Guid DatatypeGuid { get; init; }

        public string InstanceId { get; init; } = string.Empty;

        public string Data { get; init; } = string.Empty;

        public static CommodityDataCommonFormat GetCommonType<T>(DatatypeMetadata metadata, T item, string instanceId)
        {
            return new CommodityDataCommonFormat
            {
                DatatypeGuid = metadata.GetDatatypeGuid(),
                InstanceId = instanceId,
                Data = JsonSerializer.Serialize(item, JsonOptions),
            };
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class ProgressUpdateExtensions
    {
        public static ProgressUpdate Clone(this ProgressUpdate progress) => progress with { };
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public abstract class BaseDiagnosticPlugin
    {
        protected readonly IDtpLog _log;

        protected IAgent _agent = null!;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticGuid)
        {
            _log = new StandardErrorLog(logId);
        }

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        /// <summary>
        /// Pairs each requested id with whether the diagnostic's own item ids hold it.
        /// </summary>
        protected List<(string deviceId, bool isPresent)> GetDeviceStatus(Guid datatypeGuid,
                                                                          List<string> itemIds,
                                                                          IProgress<ProgressUpdate> progress,
                                                                          string testName,
                                                                          string testKey)
        {
            var present = GetItemIds(datatypeGuid);
            return itemIds.Select(id => (id, present.Contains(id))).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress,
                                                  string testName,
                                                  string testKey,
                                                  string deviceId,
                                                  int overallProgress)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                Progress = 100,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                TestName = testName,
                TestKey = testKey,
                DeviceId = deviceId,
                Result = ResultType.NotPresent,
                ResultKey = GetMappedResultKey(ResultType.NotPresent),
                IsDiagnosticCompleted = true,
            });
        }

        protected void HandleDiagnosticProgressUpdate(CallbackData callbackData, ProgressUpdate progressData)
        {
            progressData.Progress = callbackData.Progress;
            progressData.StatusCode = callbackData.StatusCode;
        }

        /// <summary>
        /// Sets the result of a finished test from the wrapper's results: passed only when there are
        /// results and all of them passed.
        /// </summary>
        protected void ProcessDiagnosticResult(int testCase, IDiagWrapperHelper wrapper, ProgressUpdate progressData, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var results = wrapper.GetResultList();
            var failure = results.FirstOrDefault(r => !r.Passed);
            progressData.Result = results.Count > 0 && failure == null ? ResultType.Passed : ResultType.Failed;
            progressData.ErrorCodeDescription = failure != null ? $"{failure.ErrorCode}: {failure.Message}"
                                              : results.Count == 0 ? "No test results" : string.Empty;
            progressData.ResultKey = GetMappedResultKey(progressData.Result);
        }

        protected string GetMappedResultKey(ResultType resultType) => resultType.ToString();

        /// <summary>
        /// Passed only when every key is the passed key; otherwise the first other key.
        /// </summary>
        protected (string ResultString, bool Result) EvaluateOverallResult(List<string> resultKeys)
        {
            var passedKey = GetMappedResultKey(ResultType.Passed);
            var other = resultKeys.FirstOrDefault(k => k != passedKey);
            return other == null ? (passedKey, true) : (other, false);
        }
    }
}
