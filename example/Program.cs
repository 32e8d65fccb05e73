/*
 * Runs a master plugin and several worker plugins through a scripted series of steps on an
 * in-memory engine and database, and prints to the console what each step leaves behind.
 * ExampleMaster and ExampleWorker only override hooks to write log lines. Both name
 * ConfigSerializer as the serializer type argument of their base classes. Main builds the
 * entities, then changes the engine one step at a time, and calls Print after each step. Print
 * reads each non-master role's owner back from its stored XML, then lists the device's running
 * state and every plugin's state entries. Plugins are kept in a dictionary keyed by role name, so
 * role names must be unique.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Example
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
    using Genetec.Sdk;
    using Genetec.Sdk.Entities;
    using Genetec.Sdk.Plugin;
    using Genetec.Shared.Serialization;
    using Plugin = Genetec.Shared.Sdk.Plugin.Plugin;

    /// <summary>
    /// Adapts XmlSerializer to ICustomSerializer and passes no version. Null or empty text gives
    /// new T() instead of a parse, so a role with no stored configuration gets default settings.
    /// </summary>
    public class ConfigSerializer<T> : ICustomSerializer<T>
        where T : new()
    {
        public T Deserialize(string value)
        {
            return XmlSerializer.Deserialize<T>(value, null);
        }
    }

    public class ExampleMaster : MasterPlugin<SdkPluginConfiguration, ConfigSerializer<SdkPluginConfiguration>>
    {
        /// <summary>
        /// These Guids are the same ones Main assigns as SubType to the worker roles and the master
        /// role.
        /// </summary>
        protected override Guid AgentPluginType => Program.AgentType;

        protected override Guid MasterPluginType => Program.MasterType;

        protected override void OnEngineEntitiesRemovedIfIsMaster(IReadOnlyCollection<ISdkEntityUpdateInfo> entities)
        {
            Console.WriteLine("Master: {0} entities removed", entities.Count);
        }

        protected override void OnMasterPluginInvalidated()
        {
            Console.WriteLine("Master: its role was invalidated");
        }

        protected override void OnOwnershipAcquiring()
        {
            // Version is the version of the assembly that holds the plugin class, turned into text
            // for the lookup.
            var owned = AgentRoleFinder.FindOwnedAgentRoles(Role, Version.ToString());
            Console.WriteLine("Master: owns " + string.Join(", ", owned.Select(x => x.Name)));
        }
    }

    public class ExampleWorker : AgentPlugin<AgentPluginConfiguration, ConfigSerializer<AgentPluginConfiguration>>
    {
        /// <summary>
        /// This is 3, the same version that Main gives CreateDatabase for the master's database.
        /// </summary>
        protected override int CurrentDatabaseVersion => 3;

        public override void ModifyPluginState(string context, string message, string details, bool isWarning, bool doNotLog = false)
        {
            // A later entry with the same context replaces the earlier one, so Print shows only
            // the latest entry per context. Details and the warning flag go into the entry only,
            // never to the console.
            ModifyPluginState(new PluginStateEntry(context, message) { Details = details, IsWarning = isWarning });
            if (!doNotLog)
            {
                Console.WriteLine("{0}: {1}: {2}", Role.Name, context, message);
            }
        }

        protected override void OnRoleIsOnline()
        {
            Console.WriteLine("{0}: online", Role.Name);
        }

        protected override void OnPluginInvalidated()
        {
            Console.WriteLine("{0}: invalidated", Role.Name);
        }

        protected override void OnOwnerUpdated()
        {
            // A worker with no owner prints none.
            Console.WriteLine("{0}: owner is {1}", Role.Name, OwnerRole?.Name ?? "none");
        }
    }

    /// <summary>
    /// Plays the host's part on the stand-in engine: creates the roles, loads and starts the
    /// plugins, and prints the stored owners and plugin states after each step.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Print skips roles of MasterType. Main gives the Other role a fresh Guid, so it matches
        /// neither type.
        /// </summary>
        public static readonly Guid AgentType = new Guid("6d1c3b52-7a0e-4c55-9a43-1f0d7c2e8b61");
        public static readonly Guid MasterType = new Guid("b3f2a9c4-52d8-4e7b-8c1a-3e6f5d9a0b27");

        public static void Main()
        {
            var engine = new SdkEngine();
            // The server and catalog names match the DatabaseServer and DatabaseName set on the
            // master role, so a connection string built from them finds this database.
            InMemoryDatabaseServer.CreateDatabase("localhost", "MasterAgent", 3);

            var master = new Role { Name = "Master", SubType = MasterType, DatabaseServer = "localhost", DatabaseName = "MasterAgent" };
            var device = new Entity(EntityType.Device) { Name = "Device", OwnerRole = master.Guid };
            // The owner is a random Guid that no entity has. Print's lookup gets null for it, so
            // Worker C's line shows the raw Guid. The version, debugger flag, capacity and CPU
            // percentage are left unset.
            var orphanConfiguration = new AgentPluginConfiguration(null, null, Guid.NewGuid(), null, null);
            var workers = new List<Role>
            {
                new Role { Name = "Worker A", SubType = AgentType },
                new Role { Name = "Worker B", SubType = AgentType },
                new Role { Name = "Worker C", SubType = AgentType, SpecificConfiguration = XmlSerializer.Serialize(orphanConfiguration) }
            };
            // Print lists this role too, because it skips only the master subtype.
            var other = new Role { Name = "Other", SubType = Guid.NewGuid(), SpecificConfiguration = XmlSerializer.Serialize(new AgentPluginConfiguration()) };
            // No plugin is loaded yet, so the EntitiesAdded events from these two calls reach no
            // plugin handler. The plugins find these roles already on the engine when they load.
            engine.AddEntities(master, device, other);
            engine.AddEntities(workers.ToArray());

            var plugins = new Dictionary<string, Plugin>();
            Console.WriteLine("== The master and the workers are loaded and started");
            // The master loads and starts first, then the workers in list order A, B, C.
            LoadAndStart(engine, plugins, master, new ExampleMaster());
            workers.ForEach(x => LoadAndStart(engine, plugins, x, new ExampleWorker()));
            Print(engine, device, plugins);

            Console.WriteLine("== The workers go online");
            // Each assignment raises IsOnlineChanged, then EntitiesInvalidated for that one role,
            // one worker at a time.
            workers.ForEach(x => x.IsOnline = true);
            Print(engine, device, plugins);

            Console.WriteLine("== A worker role is added");
            var added = new Role { Name = "Worker D", SubType = AgentType };
            // This role is added while plugins are already loaded, so unlike the first workers its
            // EntitiesAdded reaches them before its own plugin loads.
            engine.AddEntities(added);
            LoadAndStart(engine, plugins, added, new ExampleWorker());
            added.IsOnline = true;
            Print(engine, device, plugins);

            Console.WriteLine("== The role of another subtype is removed");
            // RemoveEntities looks up each Guid with the indexer, so an unknown Guid would throw
            // KeyNotFoundException.
            engine.RemoveEntities(other.Guid);
            Print(engine, device, plugins);

            Console.WriteLine("== The master is stopped and its role removed");
            // The plugin is disposed and dropped from the dictionary before its role is removed,
            // so Print no longer lists the master's states.
            plugins[master.Name].Dispose();
            plugins.Remove(master.Name);
            engine.RemoveEntities(master.Guid);
            Print(engine, device, plugins);
        }

        private static void LoadAndStart(SdkEngine engine, Dictionary<string, Plugin> plugins, Role role, Plugin plugin)
        {
            // The entry is added before Load, and Load records the engine, the role Guid and the
            // calling thread.
            plugins.Add(role.Name, plugin);
            plugin.Load(engine, role.Guid);
            plugin.Start();
        }

        private static void Print(SdkEngine engine, Entity device, Dictionary<string, Plugin> plugins)
        {
            foreach (var role in engine.FindAllEntitiesOfType<Role>(EntityType.Role).Where(x => x.SubType != MasterType))
            {
                // The owner is read from the role's stored XML, not from a plugin, so this line
                // shows what was persisted.
                var owner = XmlSerializer.Deserialize<AgentPluginConfiguration>(role.SpecificConfiguration, null).OwnerGuid;
                // Worked cases: Guid.Empty prints none. The Guid of an entity still on the engine
                // prints its name, such as Master. A Guid with no entity, like Worker C's first
                // owner or Master's after removal, prints the Guid itself.
                var ownerName = owner == Guid.Empty ? "none" : engine.GetEntity(owner)?.Name ?? owner.ToString();
                Console.WriteLine("  {0}: stored owner {1}", role.Name, ownerName);
            }

            Console.WriteLine("  {0}: {1}", device.Name, device.RunningState);
            foreach (var plugin in plugins)
            {
                foreach (var state in plugin.Value.PluginStates)
                {
                    Console.WriteLine(
                        "  {0} [{1}] {2}{3} {4}",
                        plugin.Key,
                        state.Context,
                        state.IsWarning ? "WARNING " : string.Empty,
                        state.Message,
                        state.Details);
                }
            }
        }
    }
}
