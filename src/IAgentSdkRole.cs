namespace Genetec.Plugins.Kiwi.MasterAgent
{
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Plugins.CommonEx.Sdk.Configuration.Mappings;

    /// <summary>
    /// A worker role that exposes its entity mappings; covariant so a role with derived mappings
    /// can be used where a base mapping type is expected.
    /// </summary>
    public interface IAgentSdkRole<out TEntityMappings> : ISdkRole
        where TEntityMappings : EntityMappings
    {
        /// <summary>
        /// Gets access to all <see cref="IBaseEntityMapping"/> that belong to this plugin.
        /// </summary>
        TEntityMappings Mappings { get; }
    }
}
