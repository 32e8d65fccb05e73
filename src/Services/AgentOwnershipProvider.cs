/*
 * Assigns a master role as owner of agent roles that have none yet. Each agent's configuration is
 * deserialized from its specific configuration XML using the given version. If OwnerGuid is
 * Guid.Empty, a clone carrying the master's GUID is serialized back, while roles already owned by
 * any master are left unchanged.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Services
{
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Plugins.CommonEx.Serialization;
    using Genetec.Plugins.Kiwi.MasterAgent.Configurations;
    using System;
    using System.Collections.Generic;

    public static class AgentOwnershipProvider
    {
        public static void AcquireOwnership(ISdkRole masterRole, IReadOnlyCollection<ISdkRole> agentRoles, string version)
        {
            if (agentRoles == null)
            {
                return;
            }

            foreach (var agentRole in agentRoles)
            {
                var configuration = XmlSerializer.Deserialize<AgentPluginConfiguration>(agentRole.SpecificConfiguration, version);
                if (configuration.OwnerGuid != Guid.Empty)
                {
                    continue;
                }

                var value = configuration.Clone(ownerGuid: masterRole.Guid);
                agentRole.SpecificConfiguration = XmlSerializer.Serialize(value);
            }
        }
    }
}
