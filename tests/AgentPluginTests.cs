/*
 * Exercises the agent side through TestHost: each test starts a TestWorker on a new agent role,
 * either owned by the host's master role or left unowned, and brings it online. The tests then
 * read the plugin states the worker reports under three contexts, along with its callback
 * counters. The master role's database is created in memory at a chosen version, so the version
 * and connection outcomes follow from the TestHost constructor argument and the role's database
 * name. Entity changes made after start are asserted on the very next line.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Tests
{
    using System;
    using System.Data.SqlClient;
    using Genetec.Sdk.Entities;
    using Xunit;

    public class AgentPluginTests
    {
        /// <summary>
        /// These are the state contexts looked up by TestWorker.State; a context that was never
        /// reported yields null there, which the missing-database test relies on for Version.
        /// </summary>
        private const string NoMaster = "Master Role Status";
        private const string Connection = "Database Connection";
        private const string Version = "Database Version";

        [Fact]
        public void WorkerWithMasterChecksItsDatabase()
        {
            var host = new TestHost();

            // The worker is owned by the master role, so it takes its database server and name
            // from that role.
            var worker = host.StartOnlineWorker(host.MasterRole.Guid);

            // The string is parsed so each part can be checked on its own, whatever order the keys
            // come in.
            var connection = new SqlConnectionStringBuilder(worker.ConnectionString);
            Assert.Equal(host.MasterRole.DatabaseServer, connection.DataSource);
            Assert.Equal(host.MasterRole.DatabaseName, connection.InitialCatalog);
            // The application name is expected to be the worker role's own name, which AddRole
            // makes unique per role.
            Assert.Equal(host.Engine.GetEntity(worker.PluginGuid).Name, connection.ApplicationName);
            Assert.False(worker.State(NoMaster).IsWarning);
            Assert.False(worker.State(Connection).IsWarning);
            Assert.False(worker.State(Version).IsWarning);
            // Any positive count passes; the test does not pin how many owner updates startup
            // causes.
            Assert.True(worker.OwnerUpdatedCalls > 0);
        }

        [Fact]
        public void WrongDatabaseVersionWarnsWithBothVersions()
        {
            // The database is created at version 2 while TestWorker expects 3, so both numbers
            // should appear in the warning details.
            var host = new TestHost(databaseVersion: 2);

            var worker = host.StartOnlineWorker(host.MasterRole.Guid);

            Assert.True(worker.State(Version).IsWarning);
            Assert.Contains("2", worker.State(Version).Details);
            Assert.Contains("3", worker.State(Version).Details);
            // No connection string is kept when the version does not match.
            Assert.Equal(string.Empty, worker.ConnectionString);
        }

        [Fact]
        public void MissingDatabaseWarnsOfTheConnection()
        {
            var host = new TestHost();
            // This is changed before the worker starts, so the role points at a name the
            // constructor never created.
            host.MasterRole.DatabaseName = "missing";

            var worker = host.StartOnlineWorker(host.MasterRole.Guid);

            Assert.True(worker.State(Connection).IsWarning);
            // The version check is not reached when the connection fails, so no Version state
            // exists at all.
            Assert.Null(worker.State(Version));
        }

        [Fact]
        public void WorkerWithoutMasterWarnsUntilAMasterClaimsIt()
        {
            var host = new TestHost();
            // Guid.Empty marks the worker as unowned, which is the value a starting master looks
            // for when claiming workers.
            var worker = host.StartOnlineWorker(Guid.Empty);
            Assert.True(worker.State(NoMaster).IsWarning);
            // The baseline is captured so the later assertion counts only the updates caused by
            // the master starting.
            var ownerUpdates = worker.OwnerUpdatedCalls;

            // Starting a master claims the free worker, which clears the warning and lets the
            // database connection succeed.
            host.Start(new TestMaster(), host.MasterRole);

            Assert.False(worker.State(NoMaster).IsWarning);
            // A cleared state keeps its context entry, but with an empty message.
            Assert.Equal(string.Empty, worker.State(NoMaster).Message);
            Assert.True(worker.OwnerUpdatedCalls > ownerUpdates);
            Assert.False(worker.State(Connection).IsWarning);
        }

        [Fact]
        public void OwnerRemovalClearsTheStoredOwnerAndWarns()
        {
            var host = new TestHost();
            var worker = host.StartOnlineWorker(host.MasterRole.Guid);
            var role = (Role)host.Engine.GetEntity(worker.PluginGuid);

            // Removing the master entity writes Guid.Empty back into the worker's stored
            // configuration.
            host.Engine.RemoveEntities(host.MasterRole.Guid);

            Assert.Equal(Guid.Empty, TestHost.OwnerOf(role));
            Assert.True(worker.State(NoMaster).IsWarning);
        }

        [Fact]
        public void WorkerReactsToItsOwnAndItsOwnersInvalidation()
        {
            var host = new TestHost();
            var worker = host.StartOnlineWorker(host.MasterRole.Guid);
            var role = (Role)host.Engine.GetEntity(worker.PluginGuid);
            var ownerUpdates = worker.OwnerUpdatedCalls;
            var invalidations = worker.PluginInvalidatedCalls;

            // A change to the owner role, here going online, counts as exactly one owner update.
            host.MasterRole.IsOnline = true;
            Assert.Equal(ownerUpdates + 1, worker.OwnerUpdatedCalls);

            // A change to the worker's own role counts as one invalidation instead.
            role.IsOnline = false;
            Assert.Equal(invalidations + 1, worker.PluginInvalidatedCalls);
        }
    }
}
