using Torritix.Client.Framework.Common;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;

// Every test points CABLE_MACHINE at its own machine file, so no two may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CableDiagnosticTests;

internal static class Machine
{
    /// <summary>
    /// Writes a simulated machine file with the lines and points CABLE_MACHINE at it.
    /// </summary>
    public static void Use(params string[] lines)
    {
        var path = Path.Combine(Path.GetTempPath(), "cable-machine.txt");
        File.WriteAllLines(path, lines);
        Environment.SetEnvironmentVariable("CABLE_MACHINE", path);
    }

    /// <summary>
    /// The plug-in as the host creates it, with the platform services registered.
    /// </summary>
    public static CableDiagnostic Plugin()
    {
        var agent = new Agent();
        agent.PluginManager.Register(new PlatformServices());
        return new CableDiagnostic(agent);
    }
}
