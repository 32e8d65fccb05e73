/*
 * Provides a generic base for a master role plugin that claims ownership of agent roles of a given
 * subtype. Loading resolves the plugin's own role entity, creates an agent role finder and
 * subscribes to the engine's entity add, remove and invalidate events; disposal unsubscribes them.
 * On start it marks owned entities as Unknown. Then, on the plugin thread and inside an engine
 * transaction, it finds all agent roles and writes this role's GUID as owner into each unowned
 * one. Added or invalidated agent roles go through the same ownership step, and derived classes
 * react through the abstract hooks.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Genetec.Internal.SdkWrapper;
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Internal.SdkWrapper.EventArgs;
    using Genetec.Plugins.CommonEx.Diagnostics;
    using Genetec.Plugins.CommonEx.Extensions;
    using Genetec.Plugins.CommonEx.Sdk;
    using Genetec.Plugins.CommonEx.Sdk.Configuration.Mappings;
    using Genetec.Plugins.CommonEx.Sdk.Database;
    using Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions;
    using Genetec.Plugins.Kiwi.MasterAgent.Services;
    using Genetec.Plugins.Kiwi.Resx.Properties;
    using Genetec.Sdk;
    using Genetec.Sdk.Entities;
    using Genetec.Sdk.Plugin;
    using Genetec.Shared.Serialization;
    using Genetec.Shared.Sdk.Plugin;
    using Diagnostics.Logging;

    /// <summary>
    /// Base implementation of a master plugin
    /// </summary>
    public abstract class MasterPlugin<TPluginConfiguration, TConfigurationSerializer>
        : SdkPlugin<TPluginConfiguration, TConfigurationSerializer>
        where TPluginConfiguration : SdkPluginConfiguration, new()
        where TConfigurationSerializer : ICustomSerializer<TPluginConfiguration>, new()
    {
        private const string PLUGINSTATECONTEXT_STARTUP = "Startup";
        private const string PLUGINSTATECONTEXT_LOADING = "Loading";
        /// <summary>
        /// Set in Dispose's finally block, so a second Dispose returns early even if the base
        /// disposal threw.
        /// </summary>
        private bool isDisposed;
        protected abstract Guid AgentPluginType { get; }

        protected abstract Guid MasterPluginType { get; }
        
        /// <summary>
        /// Receives every removal notification with the whole removed batch, of any entity type;
        /// the base class does no filtering before calling it.
        /// </summary>
        protected abstract void OnEngineEntitiesRemovedIfIsMaster(
            IReadOnlyCollection<ISdkEntityUpdateInfo> entities);

        protected abstract void OnMasterPluginInvalidated();
        
        protected abstract void OnOwnershipAcquiring();
        
        public virtual bool IsDisposed
        {
            get
            {
                return this.isDisposed;
            }
        }

        public IDatabase Database { get; }

        public ISdkRole Role
        {
            get;
            private set;
        }

        protected IAgentRoleFinder AgentRoleFinder
        {
            get;
            private set;
        }

        protected override bool IsDebug => false;

        public MasterPlugin()
        {
            this.Database = new Database();
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (this.isDisposed)
            {
                return;
            }

            if (disposing)
            {
                this.Logger?.TraceDebug("Disposing");
                ((IDisposable)this.Database)?.Dispose();

                // Engine handlers are attached only in OnPluginLoaded, so they are detached only
                // when an engine exists.
                if (this.Engine != null)
                {
                    this.Engine.EntitiesAdded -= this.OnEngineEntitiesAdded;
                    this.Engine.EntitiesRemoved -= this.OnEngineEntitiesRemoved;
                    this.Engine.EntitiesInvalidated -= this.OnEngineEntitiesInvalidated;
                }

                this.Logger?.TraceDebug("Disposed");
            }

            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                this.isDisposed = true;
            }
        }

        /// <inheritdoc />
        protected override void OnPluginLoaded()
        {
            base.OnPluginLoaded();
            // The plugin GUID is used to fetch the role entity, and the cast requires that entity
            // to be an ISdkRole; Role is later passed as the owning master.
            this.Role = (ISdkRole)this.Engine.GetEntity(this.PluginGuid);
            this.AgentRoleFinder = new AgentRoleFinder(this.Engine, AgentPluginType);

            // Handlers are attached after Role and AgentRoleFinder are assigned, because the
            // handlers read Role.
            this.Engine.EntitiesAdded += this.OnEngineEntitiesAdded;
            this.Engine.EntitiesRemoved += this.OnEngineEntitiesRemoved;
            this.Engine.EntitiesInvalidated += this.OnEngineEntitiesInvalidated;
        }

        protected virtual void OnEngineEntitiesRemoved(object sender, ISdkEntitiesRemovedEventArgs e)
        {
            this.OnEngineEntitiesRemovedIfIsMaster(e.Entities);
        }

        protected virtual void OnEngineEntitiesAdded(object sender, ISdkEntitiesAddedEventArgs e)
        {
            // Only role entities matter here; the batch is prefetched first so the callback gets
            // loaded entities grouped by type, and of those only roles of the agent subtype are
            // kept.
            var roleUpdates = e.Entities
                .Where(x => x.EntityType == EntityType.Role)
                .Consolidate();
            if (roleUpdates.Any())
            {
                Engine.PrefetchNotificationBatch(roleUpdates, results =>
                {
                    var addedAgents = results[EntityType.Role].OfType<ISdkRole>().Where(x => x.SubType == AgentPluginType).Consolidate();
                    // Ownership is written on the plugin thread through QueueUpdate, which
                    // ThrowIfNotPluginThread then asserts.
                    this.QueueUpdate(() =>
                    {
                        this.ThrowIfNotPluginThread();

                        if (addedAgents.Any())
                        {
                            AgentOwnershipProvider.AcquireOwnership(Role, addedAgents, ((Genetec.Shared.Sdk.Plugin.Plugin)this).Version.ToString());
                            this.OnOwnershipAcquiring();
                        }
                    });
                });
            }
        }

        protected virtual void OnEngineEntitiesInvalidated(object sender, ISdkEntitiesInvalidatedEventArgs e)
        {
            var roleUpdates = e.Entities
                .Where(x => x.EntityType == EntityType.Role)
                .Consolidate();
            if (roleUpdates.Any())
            {
                Engine.PrefetchNotificationBatch(roleUpdates, results =>
                {
                    var invalidatedAgents = results[EntityType.Role].OfType<ISdkRole>().Where(x => x.SubType == AgentPluginType).Consolidate();
                    // When the batch holds any agent role, ownership is reacquired and the
                    // callback returns, so the check for this master's own role is skipped for
                    // that batch.
                    if (invalidatedAgents.Any())
                    {
                        this.QueueUpdate(() =>
                        {
                            this.ThrowIfNotPluginThread();
                            AgentOwnershipProvider.AcquireOwnership(Role, invalidatedAgents, ((Genetec.Shared.Sdk.Plugin.Plugin)this).Version.ToString());
                            this.OnOwnershipAcquiring();
                        });
                        return;
                    }

                    // This runs inside the prefetch callback rather than through QueueUpdate, so
                    // this code does not route OnMasterPluginInvalidated to the plugin thread.
                    if (results[EntityType.Role].Any(x => x.Guid == Role.Guid))
                    {
                        this.OnMasterPluginInvalidated();
                    }
                });
            }
        }

        /// <inheritdoc />
        protected override void OnPluginStart()
        {
            base.OnPluginStart();

            this.ModifyPluginState(new PluginStateEntry(PLUGINSTATECONTEXT_STARTUP,
                Resources.STE_MESSAGE_INFO_PLUGINSTARTED));

            // The owned list is taken before the transaction is queued, and each entity is looked
            // up again inside it, skipping any that no longer resolves.
            var owned = this.GetOwnedEntitiesExceptRootArea().ToList();
            this.Engine.QueueTransaction(() =>
            {
                foreach (var guid in owned)
                {
                    var entity = this.Engine.GetEntity(guid);
                    if(entity != null)
                        entity.RunningState = State.Unknown;
                }
            });

            this.acquireAndConfigureAgentRoles();
        }

        private void acquireAndConfigureAgentRoles()
        {
            this.QueueUpdate(() =>
            {
                this.ThrowIfNotPluginThread();

                // All agent roles of the subtype are returned; AcquireOwnership itself skips those
                // whose configuration already names an owner.
                var agentRoles = AgentRoleFinder.FindAllAgentRoles();

                this.Engine.QueueTransaction(
                    () =>
                    {
                        AgentOwnershipProvider.AcquireOwnership(Role, agentRoles, ((Genetec.Shared.Sdk.Plugin.Plugin)this).Version.ToString());
                        this.OnOwnershipAcquiring();
                    }, onTransactionException);
            });
        }

        /// <summary>
        /// Logs the failure with context, then rethrows the same exception to the transaction's
        /// caller.
        /// </summary>
        private void onTransactionException(Exception ex)
        {
            this.Logger.TraceError(ex, "Exception occurred when acquiring and configuring agent roles");
            throw ex;
        }
    }
}
