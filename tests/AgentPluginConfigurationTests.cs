/*
 * Unit tests that fix the behaviour of AgentPluginConfiguration: its XML form and contract
 * namespace, write-once values, cloning with optional replacements, value equality, and how a
 * change of owner is detected. Each test builds fresh configurations, either from Full, which sets
 * every value, or from the parameterless constructor.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Tests
{
    using System;
    using Genetec.Plugins.CommonEx.Serialization;
    using Genetec.Plugins.Kiwi.MasterAgent.Configurations;
    using Xunit;

    public class AgentPluginConfigurationTests
    {
        /// <summary>
        /// The field is static, so every Full() call shares this owner, and the equality checks
        /// rely on that.
        /// </summary>
        private static readonly Guid Owner = Guid.NewGuid();

        private static AgentPluginConfiguration Full()
        {
            // The arguments are, in order: version, debugger flag, owner, capacity and maximum CPU
            // percentage, matching the values that the round-trip test reads back.
            return new AgentPluginConfiguration("1.2", true, Owner, 4, 50);
        }

        [Fact]
        public void XmlRoundTripKeepsEveryValueUnderTheContractNamespace()
        {
            var xml = XmlSerializer.Serialize(Full());
            var read = XmlSerializer.Deserialize<AgentPluginConfiguration>(xml, "1.2");

            // The data contract serializer matches elements by namespace, so stored XML would no
            // longer read back if this namespace changed.
            Assert.Contains("http://schemas.datacontract.org/2004/07/Genetec.Plugins.CommonEx.MasterAgent.Configurations", xml);
            Assert.Equal("1.2", read.Version);
            Assert.True(read.LaunchDebugger);
            Assert.Equal(Owner, read.OwnerGuid);
            Assert.Equal(4, read.Capacity);
            Assert.Equal(50, read.MaxCpuPercentage);
        }

        [Fact]
        public void ValuesAreWriteOnce()
        {
            var configuration = new AgentPluginConfiguration { OwnerGuid = Owner, Capacity = 1 };
            // MaxCpuPercentage was never set, yet it reads as 0, and the assignment below is still
            // expected to throw.
            Assert.Equal(0, configuration.MaxCpuPercentage);

            Assert.Throws<InvalidOperationException>(() => configuration.OwnerGuid = Guid.Empty);
            Assert.Throws<InvalidOperationException>(() => configuration.Capacity = 2);
            Assert.Throws<InvalidOperationException>(() => configuration.MaxCpuPercentage = 3);
        }

        [Fact]
        public void CloneKeepsOrReplacesValues()
        {
            // Only capacity and owner are replaced (4 becomes 9, Owner becomes Guid.Empty). The
            // version, debugger flag and CPU percentage of 50 carry over.
            var clone = Full().Clone(capacity: 9, ownerGuid: Guid.Empty);

            Assert.Equal(new AgentPluginConfiguration("1.2", true, Guid.Empty, 9, 50), clone);
            Assert.Equal(Guid.Empty, new AgentPluginConfiguration().Clone().OwnerGuid);
        }

        [Fact]
        public void EqualityAndHashFollowTheValues()
        {
            // Two separately built instances are equal and hash alike. Changing one value, such as
            // CPU 50 to 51 or version 1.2 to 1.3, breaks equality.
            Assert.Equal(Full(), Full());
            Assert.Equal(Full().GetHashCode(), Full().GetHashCode());
            Assert.NotEqual(Full(), Full().Clone(maxCpuPercentage: 51));
            Assert.NotEqual(Full(), Full().Clone(version: "1.3"));
        }

        [Fact]
        public void OwnerHasChangedTreatsUnsetAsEmpty()
        {
            var unset = new AgentPluginConfiguration();

            // An unset owner and an explicit Guid.Empty count as the same, so no change is
            // reported. Going from unset to Owner does count as a change.
            Assert.False(AgentPluginConfiguration.OwnerHasChanged(unset, new AgentPluginConfiguration { OwnerGuid = Guid.Empty }));
            Assert.True(AgentPluginConfiguration.OwnerHasChanged(new AgentPluginConfiguration(), Full()));
        }
    }
}
