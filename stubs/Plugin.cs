// Stand-in for the host program's plug-in base: the host part loads a plugin onto a role, starts
// it, reads its plugin states and disposes it.
namespace Genetec.Sdk.Plugin
{
    public class PluginStateEntry
    {
        public PluginStateEntry(string context, string message)
        {
            Context = context;
            Message = message;
        }

        public string Context { get; }

        public string Message { get; }

        public string Details { get; set; }

        public bool IsWarning { get; set; }
    }
}

namespace Genetec.Shared.Sdk.Plugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Genetec.Plugins.CommonEx.Diagnostics;
    using Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions;
    using Genetec.Sdk;
    using Genetec.Sdk.Entities;
    using Genetec.Sdk.Plugin;

    public abstract class Plugin : IDisposable
    {
        private readonly Dictionary<string, PluginStateEntry> pluginStates = new Dictionary<string, PluginStateEntry>();
        private int pluginThreadId;

        public ISdkExtendedEngine Engine { get; private set; }

        public Guid PluginGuid { get; private set; }

        public Version Version => GetType().Assembly.GetName().Version;

        public Logger Logger { get; } = new Logger();

        /// <summary>
        /// Gets the latest entry of each context, as the host shows them.
        /// </summary>
        public IReadOnlyCollection<PluginStateEntry> PluginStates => pluginStates.Values.ToList();

        protected abstract bool IsDebug { get; }

        public void Load(ISdkExtendedEngine engine, Guid pluginGuid)
        {
            Engine = engine;
            PluginGuid = pluginGuid;
            pluginThreadId = Thread.CurrentThread.ManagedThreadId;
            OnPluginLoaded();
        }

        public void Start()
        {
            OnPluginStart();
        }

        public void ModifyPluginState(PluginStateEntry entry)
        {
            pluginStates[entry.Context] = entry;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected virtual void OnPluginLoaded()
        {
        }

        protected virtual void OnPluginStart()
        {
        }

        /// <summary>
        /// Areas that the role owns are taken as its root area.
        /// </summary>
        protected IEnumerable<Guid> GetOwnedEntitiesExceptRootArea()
        {
            return Enum.GetValues(typeof(EntityType)).Cast<EntityType>()
                .Where(x => x != EntityType.Area)
                .SelectMany(x => Engine.FindAllEntitiesOfType<Entity>(x))
                .Where(x => x.OwnerRole == PluginGuid)
                .Select(x => x.Guid);
        }

        protected void QueueUpdate(Action action)
        {
            Engine.QueueUpdate(action);
        }

        protected void ThrowIfNotPluginThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != pluginThreadId)
            {
                throw new InvalidOperationException("Not on the plugin thread.");
            }
        }
    }
}
