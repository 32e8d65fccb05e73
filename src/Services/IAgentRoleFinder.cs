/*
 * Abstracts agent role lookup: every agent role, or only those owned by a given master role.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Services
{
    using System.Collections.Generic;
    using Genetec.Internal.SdkWrapper.Entities;

    public interface IAgentRoleFinder
    {
        IReadOnlyCollection<ISdkRole> FindOwnedAgentRoles(ISdkRole masterRole, string version);

        IReadOnlyCollection<ISdkRole> FindAllAgentRoles();
    }
}
