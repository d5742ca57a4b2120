// Stand-in for the host agent's framework: a plain agent whose plugin manager holds the plug-ins
// that the host registers, the plug-in annotations, and the host's call of a [DiagnosticMethod].
using System.Reflection;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        Torritix.Client.Framework.Common.PluginManager PluginManager { get; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;

        public string Name { get; } = name;

        public string? Version { get; set; }

        public string? Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.Client.Framework.Common
{
    public enum PluginResolution
    {
        LatestVersion,
    }

    public class PluginManager
    {
        private readonly List<object> _plugins = [];

        public void Register(object plugin) => _plugins.Add(plugin);

        public IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution) => _plugins.OfType<T>();
    }

    public class Agent : IAgent
    {
        public PluginManager PluginManager { get; } = new();
    }

    /// <summary>
    /// Calls a plug-in's [DiagnosticMethod] as the host does: found by reflection, with arguments
    /// of the type that the method takes, and each progress update handed on as it is reported.
    /// </summary>
    public static class DiagnosticHost
    {
        public static async Task<List<DiagnosticsDatatypeItem<TResult>>> RunAsync<TResult>(object plugin,
                                                                                          List<string> itemIds,
                                                                                          Action<ProgressUpdate> onProgress,
                                                                                          CancellationToken cancellationToken)
        {
            var method = plugin.GetType()
                               .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                               .Single(m => m.IsDefined(typeof(DiagnosticMethodAttribute)));
            var arguments = Activator.CreateInstance(method.GetParameters()[1].ParameterType);
            var run = (Task<List<DiagnosticsDatatypeItem<TResult>>>)method.Invoke(plugin, [itemIds, arguments, new Reporter(onProgress), cancellationToken])!;
            return await run;
        }

        private class Reporter(Action<ProgressUpdate> onProgress) : IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate value) => onProgress(value);
        }
    }
}
