// Stand-in for the agent that loads the plug-in: its plug-in annotations and manager, and its
// DiagnosticManager, which runs a plug-in's [DiagnosticMethod] and shuts the UI engine down.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.GalveVex.Client.Framework.Common.Interfaces;
using Torritix.GalveVex.Common.Utilities.BaseClasses;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Diagnostics.Common;

namespace Torritix.GalveVex.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
        public string Description { get; set; }
    }
}

namespace Torritix.GalveVex.Client.Framework.Common.Interfaces
{
    public interface IAgent
    {
        PluginManager PluginManager { get; }
    }

    public class Agent : IAgent
    {
        public PluginManager PluginManager { get; } = new PluginManager();
    }

    public class PluginsStartedEventArgs : EventArgs
    {
        public PluginsStartedEventArgs(List<object> changedPlugins)
        {
            ChangedPlugins = changedPlugins;
        }

        public List<object> ChangedPlugins { get; }
    }

    public class PluginManager
    {
        public event EventHandler<PluginsStartedEventArgs> PluginsStarted;

        /// <summary>
        /// Tells every plug-in which plug-ins have started.
        /// </summary>
        public void StartPlugins(params object[] plugins)
        {
            PluginsStarted?.Invoke(this, new PluginsStartedEventArgs(plugins.ToList()));
        }
    }
}

namespace Torritix.GalveVex.Diagnostics.Common
{
    /// <summary>
    /// One item's diagnostic result.
    /// </summary>
    public class DiagnosticsDatatypeItem<T>
    {
        public DiagnosticsDatatypeItem(T data, string itemId, DateTimeOffset timestamp)
        {
            Data = data;
            ItemId = itemId;
            Timestamp = timestamp;
        }

        public T Data { get; }
        public string ItemId { get; }
        public DateTimeOffset Timestamp { get; }
    }
}

namespace Torritix.GalveVex.Diagnostics.DiagnosticManager
{
    public class DiagnosticManager
    {
        public int UIEngineTerminations { get; private set; }

        /// <summary>
        /// Runs the plug-in's [DiagnosticMethod] whose arguments parameter has the type of the given
        /// arguments, and returns its result.
        /// </summary>
        public Task<List<DiagnosticsDatatypeItem<TResult>>> RunDiagnosticAsync<TResult>(BaseDiagnosticPlugin plugin, List<string> itemIds, object arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            var method = plugin.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.GetCustomAttribute<DiagnosticMethodAttribute>() != null && m.GetParameters()[1].ParameterType == arguments.GetType());
            return (Task<List<DiagnosticsDatatypeItem<TResult>>>)method.Invoke(plugin, new[] { itemIds, arguments, progress, (object)cancellationToken });
        }

        public void TerminateUIEngine()
        {
            UIEngineTerminations++;
            Console.WriteLine("DiagnosticManager: UI engine terminated");
        }
    }
}
