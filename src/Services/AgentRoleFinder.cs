/*
 * Looks up agent roles through the engine. It finds either every role entity whose subtype equals
 * the agent plugin type given at construction, or the subset whose deserialized configuration
 * names a given master as owner.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Plugins.CommonEx.Extensions;
    using Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions;
    using Genetec.Plugins.CommonEx.Serialization;
    using Genetec.Plugins.Kiwi.MasterAgent.Configurations;
    using Genetec.Sdk;

    public class AgentRoleFinder : IAgentRoleFinder
    {
        private readonly ISdkExtendedEngine _engine;
        private readonly Guid _agentPluginType;

        public AgentRoleFinder(ISdkExtendedEngine engine, Guid agentPluginType)
        {
            _engine = engine;
            _agentPluginType = agentPluginType;
        }

        public IReadOnlyCollection<ISdkRole> FindOwnedAgentRoles(ISdkRole masterRole, string version)
        {
            // Deserializes every agent role's configuration with the given version on each call,
            // so the cost grows with the number of agent roles.
            return this.FindAllAgentRoles()
                .Where(x => XmlSerializer.Deserialize<AgentPluginConfiguration>(x.SpecificConfiguration, version).OwnerGuid == masterRole.Guid)
                .Consolidate();
        }

        public IReadOnlyCollection<ISdkRole> FindAllAgentRoles()
        {
            return _engine.FindAllEntitiesOfType<ISdkRole>(EntityType.Role).Where(x => x.SubType == _agentPluginType).Consolidate();
        }
    }
}
