// The short console host: it does the host's part and no more. Run it with CABLE_MACHINE naming a
// simulated machine file, and one of: items | run [ids...] | collect
using Torritix.Client.Framework.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;

var agent = new Agent();
// The plug-in finds platform services through this agent's plugin manager. Without this
// registration, collect throws UnavailablePluginDependencyException.
agent.PluginManager.Register(new PlatformServices());
var plugin = new CableDiagnostic(agent);

switch (args.FirstOrDefault())
{
    case "items":
        plugin.GetItemIds(CableDiagnosticInfo.Guid).ForEach(Console.WriteLine);
        break;
    case "run":
        // With no ids given, every id the plug-in lists is run. The list holds one entry per
        // configured cable, so a repeated id is tested once for each repeat.
        var ids = args.Length > 1 ? args.Skip(1).ToList() : plugin.GetItemIds(CableDiagnosticInfo.Guid);
        // DiagnosticHost finds the plug-in's single [DiagnosticMethod] by reflection and creates
        // the arguments it takes. Each progress update is printed as it is reported.
        var results = await DiagnosticHost.RunAsync<CableDiagnosticResult>(
            plugin,
            ids,
            p => Console.WriteLine($"progress {p.DeviceId}: overall {p.OverallProgress}%, test {p.Progress}%, status {p.StatusCode}, " +
                                   $"{p.Result}, completed {p.IsDiagnosticCompleted} {p.ErrorCodeDescription}"),
            CancellationToken.None);
        foreach (var r in results)
        {
            Console.WriteLine($"result {r.ItemId}: {r.Item.OverallResult.ResultString}, passed {r.Item.OverallResult.Result}");
        }
        break;
    case "collect":
        plugin.CollectData(CancellationToken.None).ForEach(c => Console.WriteLine($"{c.InstanceId} {c.Data}"));
        break;
    default:
        Console.Error.WriteLine("usage: items | run [ids...] | collect");
        // A missing or unknown command prints the usage to standard error and exits with code 1.
        return 1;
}

return 0;
