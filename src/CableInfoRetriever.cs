/*
 * Gathers cable states and converts them into common-format telemetry records. CableInfoRetriever
 * builds a CableDataRetriever from the log and the platform services. GetAllCableInfo asks it for
 * each cable's current and history state and keeps only some of the cables, and CollectData wraps
 * each kept record with the cable result metadata.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;


namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Pairs a cable's info with the instance id and collection time used when it is reported.
    /// </summary>
    public class CableInfoEx
    {
        public string? InstanceId { get; set; }

        public DateTimeOffset CollectionTime { get; set; }

        public CableWireInfo? Info { get; set; }
    }

    public class CableInfoRetriever : ICableInfoRetriever
    {
        private readonly IDtpLog _log;
        private readonly ICableDataRetriever _cableData;

        public CableInfoRetriever(IDtpLog log, ICommonPlatformServices cps)
        {
            _log = log;
            _cableData = new CableDataRetriever(log, cps);
        }

        public List<CableInfoEx> GetAllCableInfo()
        {
            var results = new List<CableInfoEx>();
            // Iterates every CableName value. A record is kept only when neither state is
            // NotOperational or UnAvailable and the current state is not Good, so a cable whose
            // current state is Good is always dropped.
            foreach (CableName name in Enum.GetValues(typeof(CableName)))
            {
                var r = new CableInfoEx()
                {
                    InstanceId = $"Cable_{name}",
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info = new CableWireInfo()
                    {
                        Name = name,
                        CurrentState = _cableData.GetCurrentState(name),
                        HistoryState = _cableData.GetHistoryState(name),
                        Description = "Cable",
                    }
                };
                // Info is always set just above, so the null-conditional checks compare the real
                // states.
                r.Info?.Capability.Add("Cable");
                if (r.Info?.CurrentState != CableState.NotOperational &&
                    r.Info?.HistoryState != CableState.NotOperational &&
                    r.Info?.CurrentState != CableState.UnAvailable &&
                    r.Info?.HistoryState != CableState.UnAvailable &&
                    r.Info?.CurrentState != CableState.Good)
                {
                    results.Add(r);
                }
            }

            return results;
        }

        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation throws here but is caught below like any other error, so a
                // cancelled call logs the failure and returns an empty list.
                cancellationToken.ThrowIfCancellationRequested();

                var data = GetAllCableInfo();

                if (data == null)
                {
                    return [];
                }

                List<CommodityDataCommonFormat> result = [];

                foreach (var item in data)
                {
                    // The null-forgiving operators rely on GetAllCableInfo setting Info and
                    // InstanceId on every record.
                    result.Add(CommodityDataCommonFormat.GetCommonType<CableWireInfo>(new CableDiagnosticResult().Metadata, item.Info!, item.InstanceId!));
                }

                return result;
            }
            catch (Exception e)
            {
                _log.Error(CableDiagnostic.ErrorMessage).Debug(e, nameof(CollectData));
                return [];
            }
        }
    }
}
