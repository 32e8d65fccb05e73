/*
 * Supplies minimal master and agent plugin subclasses that count their callbacks. It also supplies
 * a harness that builds an SdkEngine holding a master role whose database lives in
 * InMemoryDatabaseServer. Tests create roles through AddRole, write and read ownership through the
 * serialized AgentPluginConfiguration, and start plugins with Load followed by Start.
 * StartOnlineWorker marks the role online only after the worker has started, so the change reaches
 * the worker as an entity update.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Genetec.Internal.SdkWrapper;
    using Genetec.Plugins.CommonEx.Sdk;
    using Genetec.Plugins.CommonEx.Sdk.Database;
    using Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions;
    using Genetec.Plugins.CommonEx.Serialization;
    using Genetec.Plugins.Kiwi.MasterAgent.Configurations;
    using Genetec.Plugins.Kiwi.MasterAgent.Example;
    using Genetec.Sdk.Entities;
    using Genetec.Sdk.Plugin;
    using Plugin = Genetec.Shared.Sdk.Plugin.Plugin;

    /// <summary>
    /// The master under test supplies the two subtype Guids and records each hook call for the
    /// assertions.
    /// </summary>
    public class TestMaster : MasterPlugin<SdkPluginConfiguration, ConfigSerializer<SdkPluginConfiguration>>
    {
        public int OwnershipAcquiringCalls { get; private set; }

        public int MasterInvalidatedCalls { get; private set; }

        /// <summary>
        /// Each entry is one batch passed to the removal hook, stored as received.
        /// </summary>
        public List<IReadOnlyCollection<ISdkEntityUpdateInfo>> Removals { get; } = new List<IReadOnlyCollection<ISdkEntityUpdateInfo>>();

        protected override Guid AgentPluginType => TestHost.AgentType;

        protected override Guid MasterPluginType => TestHost.MasterType;

        protected override void OnEngineEntitiesRemovedIfIsMaster(IReadOnlyCollection<ISdkEntityUpdateInfo> entities)
        {
            Removals.Add(entities);
        }

        protected override void OnMasterPluginInvalidated()
        {
            MasterInvalidatedCalls++;
        }

        protected override void OnOwnershipAcquiring()
        {
            OwnershipAcquiringCalls++;
        }
    }

    /// <summary>
    /// The agent under test expects database version 3 and exposes its connection string, a state
    /// lookup and its hook counters.
    /// </summary>
    public class TestWorker : AgentPlugin<AgentPluginConfiguration, ConfigSerializer<AgentPluginConfiguration>>
    {
        public int OwnerUpdatedCalls { get; private set; }

        public int PluginInvalidatedCalls { get; private set; }

        /// <summary>
        /// The tests expect an empty string here when the database version check fails.
        /// </summary>
        public string ConnectionString => Database.ConnectionString;

        /// <summary>
        /// This is compared with the version the host created the database at; the host's default
        /// of 3 matches.
        /// </summary>
        protected override int CurrentDatabaseVersion => 3;

        /// <summary>
        /// Every state change is turned into a PluginStateEntry carrying details and the warning
        /// flag; doNotLog is not passed on.
        /// </summary>
        public override void ModifyPluginState(string context, string message, string details, bool isWarning, bool doNotLog = false)
        {
            ModifyPluginState(new PluginStateEntry(context, message) { Details = details, IsWarning = isWarning });
        }

        public PluginStateEntry State(string context)
        {
            // SingleOrDefault returns null for a context that was never reported and throws if a
            // context appears twice.
            return PluginStates.SingleOrDefault(x => x.Context == context);
        }

        /// <summary>
        /// Nothing is done on going online; the tests look only at states and counters.
        /// </summary>
        protected override void OnRoleIsOnline()
        {
        }

        protected override void OnPluginInvalidated()
        {
            PluginInvalidatedCalls++;
        }

        protected override void OnOwnerUpdated()
        {
            OwnerUpdatedCalls++;
        }
    }

    /// <summary>
    /// Plays the host's part: an engine with a master role whose database exists at the given
    /// version.
    /// </summary>
    public class TestHost
    {
        /// <summary>
        /// Both Guids are generated once per process and shared by all hosts, so roles from
        /// different hosts use the same subtypes.
        /// </summary>
        public static readonly Guid AgentType = Guid.NewGuid();
        public static readonly Guid MasterType = Guid.NewGuid();

        public TestHost(int databaseVersion = 3)
        {
            // A random database name keeps each host's in-memory database apart from the others.
            MasterRole = new Role { Name = "Master", SubType = MasterType, DatabaseServer = "localhost", DatabaseName = Guid.NewGuid().ToString() };
            // The database is created at the requested version before the role joins the engine;
            // any value other than 3 makes TestWorker report a version warning.
            InMemoryDatabaseServer.CreateDatabase(MasterRole.DatabaseServer, MasterRole.DatabaseName, databaseVersion);
            Engine.AddEntities(MasterRole);
        }

        public SdkEngine Engine { get; } = new SdkEngine();

        public Role MasterRole { get; }

        public static string Configuration(Guid owner, int capacity = 0)
        {
            // Only the owner and capacity are set; the other constructor arguments are null.
            return XmlSerializer.Serialize(new AgentPluginConfiguration(null, null, owner, capacity, null));
        }

        public static Guid OwnerOf(Role role)
        {
            // The owner is read back from the serialized text, so it reflects what the plugins
            // wrote into the role.
            return XmlSerializer.Deserialize<AgentPluginConfiguration>(role.SpecificConfiguration, null).OwnerGuid;
        }

        public Role AddRole(Guid subType, string configuration = null)
        {
            // A random name keeps role names unique, which the connection test relies on when it
            // checks the application name.
            var role = new Role { Name = "Role " + Guid.NewGuid(), SubType = subType, SpecificConfiguration = configuration };
            Engine.AddEntities(role);
            return role;
        }

        public T Start<T>(T plugin, Role role)
            where T : Plugin
        {
            // Load comes before Start, binding the plugin to the engine and to its role.
            plugin.Load(Engine, role.Guid);
            plugin.Start();
            return plugin;
        }

        public TestWorker StartOnlineWorker(Guid owner)
        {
            var role = AddRole(AgentType, Configuration(owner));
            var worker = Start(new TestWorker(), role);
            // The role goes online after start, so the worker sees the change as an update rather
            // than as its starting state.
            role.IsOnline = true;
            return worker;
        }
    }
}
