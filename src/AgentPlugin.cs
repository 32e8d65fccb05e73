namespace Genetec.Plugins.Kiwi.MasterAgent
{
    using Genetec.Internal.SdkWrapper;
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Internal.SdkWrapper.EventArgs;
    using Genetec.Plugins.CommonEx.Sdk.Database;
    using Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions;
    using Genetec.Plugins.Kiwi.MasterAgent.Configurations;
    using Genetec.Plugins.Kiwi.Resx.Properties;
    using Genetec.Sdk;
    using Genetec.Sdk.Plugin;
    using Genetec.Shared.Serialization;
    using System;
    using System.Data.SqlClient;
    using System.Linq;

    public abstract class AgentPlugin<TPluginConfiguration, TConfigSerializer> : SdkPlugin<TPluginConfiguration, TConfigSerializer>
        where TConfigSerializer : ICustomSerializer<TPluginConfiguration>, new()
        where TPluginConfiguration : AgentPluginConfiguration, new()
    {
        #region Fields

        /// <summary>
        /// Defines the STARTUP PluginState context key.
        /// </summary>
        private const string PLUGINSTATECONTEXT_STARTUP = "Startup";

        /// <summary>
        /// Defines the DATABASE_CONNECTION PluginState context key.
        /// </summary>
        private const string PLUGINSTATECONTEXT_DATABASE_CONNECTION = "Database Connection";

        /// <summary>
        /// Defines the NO_MASTER PluginState context key.
        /// </summary>
        private const string PLUGINSTATECONTEXT_NO_MASTER = "Master Role Status";

        private const string PLUGINSTATECONTEXT_DATABASE_VERSION = "Database Version";

        private string databaseName = string.Empty;

        private string databaseServer = string.Empty;

        /// <summary>
        /// Defines if the instance is initialized.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Defines if the user was notified about the absence of the master role.
        /// </summary>
        private bool isNoMasterRoleWarningShown;

        private bool isDisposed;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        protected AgentPlugin()
        {
            Database = new Database();
        }

        #endregion Constructors

        #region Destructors

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// true to release both managed and unmanaged resources; false to release only unmanaged
        /// resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (isDisposed)
                return;
            if (disposing)
            {
                if (Role != null)
                {
                    Role.IsOnlineChanged -= onRoleIsOnlineChanged;
                }

                if (Engine != null)
                {
                    Engine.EntitiesRemoved -= onEngineEntitiesRemoved;
                    Engine.EntitiesInvalidated -= onEngineEntitiesInvalidated;
                }

                if (ConfigService != null)
                {
                    ConfigService.Modified -= onConfigServiceModified;
                }

                ((IDisposable)Database)?.Dispose();
            }

            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                isDisposed = true;
            }
        }

        #endregion Destructors

        #region Properties

        public virtual bool IsDisposed => isDisposed;

        /// <summary>
        /// Gets the current role or null if not yet loaded.
        /// </summary>
        protected ISdkRole Role { get; private set; }

        protected ISdkRole OwnerRole { get; private set; }

        /// <summary>
        /// Gets the current database if configured
        /// </summary>
        protected IDatabase Database { get; }

        /// <summary>
        /// Returns if the plugin is executed with Debug configuration or not
        /// </summary>
        protected override bool IsDebug
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        /// <summary>
        /// Gets the current database version
        /// </summary>
        protected abstract int CurrentDatabaseVersion { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Notify the plugin state
        /// </summary>
        /// <param name="context">Context of the message</param>
        /// <param name="message">Message to be notified</param>
        /// <param name="details">Details of the message to be notified</param>
        /// <param name="isWarning">If the message is a warning</param>
        /// <param name="doNotLog">If the message should not be logged (Example: repeating error messages)</param>
        public abstract void ModifyPluginState(string context, string message, string details, bool isWarning, bool doNotLog = false);

        /// <summary>
        ///  Called when the plugin is loaded.
        /// </summary>
        protected override void OnPluginLoaded()
        {
            base.OnPluginLoaded();

            Role = (ISdkRole)Engine.GetEntity(PluginGuid);
            Role.IsOnlineChanged += onRoleIsOnlineChanged;
            ConfigService.Modified += onConfigServiceModified;
        }

        /// <summary>
        /// OnPluginStart is called when a plugin is started.
        /// </summary>
        protected override void OnPluginStart()
        {
            base.OnPluginStart();
            ModifyPluginState(new PluginStateEntry(PLUGINSTATECONTEXT_STARTUP, Resources.STE_MESSAGE_INFO_PLUGINSTARTED));
            var owned = GetOwnedEntitiesExceptRootArea().ToList();

            Engine.QueueTransaction(() =>
            {
                foreach (var guid in owned)
                {
                    var entity = Engine.GetEntity(guid);
                    if (entity == null) continue;
                    entity.RunningState = State.Unknown;
                }
            });
        }

        private void onRoleIsOnlineChanged(object sender, EventArgs eventArgs)
        {
            if (!isInitialized && Role.IsOnline)
            {
                isInitialized = true;
                updateOwner();
                Engine.EntitiesInvalidated += onEngineEntitiesInvalidated;
                Engine.EntitiesRemoved += onEngineEntitiesRemoved;
                OnRoleIsOnline();
            }
        }

        private void onEngineEntitiesInvalidated(object sender, ISdkEntitiesInvalidatedEventArgs entitiesInvalidatedEventArgs)
        {
            if (entitiesInvalidatedEventArgs.Entities.Any(x =>
                x.EntityGuid == ConfigService.Settings.OwnerGuid))
                updateOwner();

            if (entitiesInvalidatedEventArgs.Entities.Any(isPluginEntity))
                OnPluginInvalidated();
        }

        private void onConfigServiceModified(object sender, Shared.UpdatedEventArgs<TPluginConfiguration> updatedEventArgs)
        {
            if (updatedEventArgs.NewValue.OwnerGuid != updatedEventArgs.OldValue.OwnerGuid)
                updateOwner();
            OnPluginInvalidated();
        }

        private void onEngineEntitiesRemoved(object sender, ISdkEntitiesRemovedEventArgs entitiesRemovedEventArgs)
        {
            if (entitiesRemovedEventArgs.Entities.Any(x => x.EntityGuid == ConfigService.Settings.OwnerGuid))
                Engine.QueueUpdate(() =>
                {
                    removeOwner();
                    updateOwner();
                });
        }

        private void updateOwner()
        {
            if (!isInitialized)
                return;

            try
            {
                OwnerRole = Engine.GetEntity(ConfigService.Settings.OwnerGuid) as ISdkRole;

                if (OwnerRole == null)
                {
                    ModifyPluginState(PLUGINSTATECONTEXT_NO_MASTER, Resources.STE_MESSAGE_ERROR_NOMASTER, string.Empty,
                        true, isNoMasterRoleWarningShown);

                    isNoMasterRoleWarningShown = true;
                    removeOwner();
                    OnOwnerUpdated();
                }
                else
                {
                    ModifyPluginState(PLUGINSTATECONTEXT_NO_MASTER, string.Empty, string.Empty, false,
                        !isNoMasterRoleWarningShown);

                    isNoMasterRoleWarningShown = false;
                    updateDatabaseConnectionString();
                    OnOwnerUpdated();
                }
            }
            catch (SdkException e)
            {
                if (e.ErrorCode == SdkError.EntityNotFound) return;
                Logger.TraceError(e, "Error when updating owner role");
                throw;
            }
            catch (Exception e)
            {
                Logger.TraceError(e, "Error when updating owner role");
                throw;
            }
        }

        protected abstract void OnRoleIsOnline();
        protected abstract void OnPluginInvalidated();
        protected abstract void OnOwnerUpdated();

        private void removeOwner()
        {
            Engine.QueueUpdate(() =>
            {
                var config = ConfigService.Settings.Clone(ownerGuid: Guid.Empty);
                Role.SpecificConfiguration = CommonEx.Serialization.XmlSerializer.Serialize(config);
            });
        }

        private void updateDatabaseConnectionString()
        {
            databaseName = OwnerRole?.DatabaseName ?? string.Empty;
            databaseServer = OwnerRole?.DatabaseServer ?? string.Empty;

            var connectionStringBuilder = new SqlConnectionStringBuilder
            {
                InitialCatalog = databaseName ?? string.Empty,
                DataSource = databaseServer ?? string.Empty,
                AsynchronousProcessing = true,
                IntegratedSecurity = true,
                ApplicationName = Role.Name
            };

            Database.ConnectionString = connectionStringBuilder.ConnectionString;
            verifyDatabase();
        }

        private void verifyDatabase()
        {
            Engine.QueueUpdate(() =>
            {
                if (!verifyDatabaseConnection()) return;
                if (!verifyDatabaseVersion())
                    Database.ConnectionString = string.Empty;
            });
        }

        private bool verifyDatabaseConnection()
        {
            if (Database.TryConnection())
            {
                ModifyPluginState(new PluginStateEntry(PLUGINSTATECONTEXT_DATABASE_CONNECTION, Resources.STE_MESSAGE_INFO_DATABASECONNECTIONSUCCESS));
                return true;
            }
            ModifyPluginState(new PluginStateEntry(PLUGINSTATECONTEXT_DATABASE_CONNECTION, Resources.STE_MESSAGE_INFO_DATABASECONNECTIONFAILURE) { IsWarning = true });
            return false;
        }

        private bool verifyDatabaseVersion()
        {
            int currentVersion;

            if (Database.TryGetDatabaseVersion(out currentVersion) && currentVersion == CurrentDatabaseVersion)
            {
                ModifyPluginState(new PluginStateEntry(PLUGINSTATECONTEXT_DATABASE_VERSION, Resources.STE_MESSAGE_INFO_DATABASEVERSIONRIGHT));
                return true;
            }

            string details = string.Format(Resources.STE_MESSAGE_WARNING_DATABASEVERSIONWRONGDETAIL, currentVersion, CurrentDatabaseVersion);
            ModifyPluginState(new PluginStateEntry(PLUGINSTATECONTEXT_DATABASE_VERSION, Resources.STE_MESSAGE_WARNING_DATABASEVERSIONWRONG) { IsWarning = true, Details = details });

            return false;
        }

        private bool isPluginEntity(ISdkEntityUpdateInfo x)
        {
            return x.EntityGuid == PluginGuid;
        }

        #endregion Methods
    }
}
