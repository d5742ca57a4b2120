/*
 * Looks up a cable's current and history state by its name.
 */
using Torritix.TechHub.TelemetryData;


namespace Torritix.TechHub.Plugins
{
    public interface ICableDataRetriever
    {
        CableState GetCurrentState(CableName name);

        CableState GetHistoryState(CableName name);
    }
}
