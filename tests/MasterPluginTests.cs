/*
 * Drives a TestMaster against TestHost's engine and then inspects agent role configurations.
 * Ownership is read back through TestHost.OwnerOf, so a claim shows up as the master role's Guid
 * written into a role's serialized configuration. The tests cover claiming at start and while
 * running, filtering by subtype and existing owner, how own-role invalidations are batched,
 * forwarding of removals, the AgentRoleFinder queries and disposal.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Tests
{
    using System;
    using System.Linq;
    using Genetec.Plugins.Kiwi.MasterAgent.Services;
    using Genetec.Sdk;
    using Genetec.Sdk.Entities;
    using Xunit;

    public class MasterPluginTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own engine,
        /// master role and database.
        /// </summary>
        private readonly TestHost host = new TestHost();

        [Fact]
        public void StartClaimsFreeWorkersOnlyAndSetsOwnedEntitiesUnknown()
        {
            var free = host.AddRole(TestHost.AgentType);
            var otherMaster = Guid.NewGuid();
            // This role is already owned by another master, so it must stay untouched.
            var ownedByOther = host.AddRole(TestHost.AgentType, TestHost.Configuration(otherMaster));
            // This role has the right configuration shape but a different subtype, so its
            // configuration text must come out equal to what it was before.
            var otherSubtype = host.AddRole(Guid.NewGuid(), TestHost.Configuration(Guid.Empty));
            var otherSubtypeConfiguration = otherSubtype.SpecificConfiguration;
            // A device owned by the master and marked running, used to check that start resets
            // owned entities to Unknown.
            var device = new Entity(EntityType.Device) { OwnerRole = host.MasterRole.Guid, RunningState = State.Running };
            host.Engine.AddEntities(device);

            var master = host.Start(new TestMaster(), host.MasterRole);

            Assert.Equal(host.MasterRole.Guid, TestHost.OwnerOf(free));
            Assert.Equal(otherMaster, TestHost.OwnerOf(ownedByOther));
            Assert.Equal(otherSubtypeConfiguration, otherSubtype.SpecificConfiguration);
            Assert.Equal(State.Unknown, device.RunningState);
            // The Startup context must appear exactly once and not warn; Single throws if it is
            // absent or repeated.
            Assert.False(master.PluginStates.Single(x => x.Context == "Startup").IsWarning);
            Assert.True(master.OwnershipAcquiringCalls > 0);
        }

        [Fact]
        public void WorkerAddedOrClearedWhileRunningIsClaimed()
        {
            host.Start(new TestMaster(), host.MasterRole);

            var added = host.AddRole(TestHost.AgentType);
            Assert.Equal(host.MasterRole.Guid, TestHost.OwnerOf(added));

            // Clearing the owner of a worker while the master runs gets the worker reclaimed at
            // once.
            added.SpecificConfiguration = TestHost.Configuration(Guid.Empty);
            Assert.Equal(host.MasterRole.Guid, TestHost.OwnerOf(added));
        }

        [Fact]
        public void OwnRoleInvalidationIsReportedUnlessTheBatchHoldsAWorker()
        {
            var worker = host.AddRole(TestHost.AgentType);
            var master = host.Start(new TestMaster(), host.MasterRole);

            host.MasterRole.IsOnline = true;
            // Toggling the master role online on its own is reported once.
            Assert.Equal(1, master.MasterInvalidatedCalls);

            // Both changes land in one transaction; because the batch also holds a worker's
            // change, the master's own invalidation is not reported, so the count stays at 1.
            host.Engine.QueueTransaction(() =>
            {
                host.MasterRole.IsOnline = false;
                worker.SpecificConfiguration = TestHost.Configuration(host.MasterRole.Guid, capacity: 2);
            });
            Assert.Equal(1, master.MasterInvalidatedCalls);
        }

        [Fact]
        public void RemovalReachesOnEngineEntitiesRemovedIfIsMaster()
        {
            var master = host.Start(new TestMaster(), host.MasterRole);
            // A role of an unrelated subtype still reaches the removal callback.
            var role = host.AddRole(Guid.NewGuid());

            host.Engine.RemoveEntities(role.Guid);

            // Expects one batch holding one entry, identified by the removed role's Guid.
            Assert.Equal(role.Guid, master.Removals.Single().Single().EntityGuid);
        }

        [Fact]
        public void FindOwnedAgentRolesReturnsOnlyThatMastersWorkers()
        {
            var mine = host.AddRole(TestHost.AgentType, TestHost.Configuration(host.MasterRole.Guid));
            var others = host.AddRole(TestHost.AgentType, TestHost.Configuration(Guid.NewGuid()));
            // This role is owned by this master but has the wrong subtype, so neither query may
            // return it.
            host.AddRole(Guid.NewGuid(), TestHost.Configuration(host.MasterRole.Guid));
            var finder = new AgentRoleFinder(host.Engine, TestHost.AgentType);

            // Only the worker owned by this master is expected here. FindAllAgentRoles ignores
            // ownership, and both sides are sorted by Guid so their order is not part of the
            // check.
            Assert.Equal(new[] { mine }, finder.FindOwnedAgentRoles(host.MasterRole, "1.0"));
            Assert.Equal(new[] { mine, others }.OrderBy(x => x.Guid), finder.FindAllAgentRoles().OrderBy(x => x.Guid));
        }

        [Fact]
        public void DisposedMasterNoLongerClaims()
        {
            var master = host.Start(new TestMaster(), host.MasterRole);

            master.Dispose();
            // The role is added after disposal, so it must stay unowned.
            var added = host.AddRole(TestHost.AgentType);

            Assert.Equal(Guid.Empty, TestHost.OwnerOf(added));
            Assert.True(master.IsDisposed);
        }
    }
}
