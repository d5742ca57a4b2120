/*
 * Declares the cable data source that CableDiagnostic uses: filtered cable info records and their
 * conversion into common-format telemetry data.
 */
using System.Collections.Generic;
using System.Threading;
using Torritix.TechHub.Common;


namespace Torritix.TechHub.Plugins
{
    using Torritix.Client.Framework.Interfaces;
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    public interface ICableInfoRetriever
    {
        List<CableInfoEx> GetAllCableInfo();

        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
