// Stand-in for the host program's entities: the wrapper interfaces that the plugins read and the
// entities and roles that the host part creates on the engine. A change to a role's stored
// configuration, online state or an entity's running state raises EntitiesInvalidated for it.
namespace Genetec.Internal.SdkWrapper.Entities
{
    using System;
    using Genetec.Sdk;

    public interface ISdkEntity
    {
        Guid Guid { get; }

        string Name { get; }

        State RunningState { get; set; }
    }

    public interface ISdkRole : ISdkEntity
    {
        event EventHandler IsOnlineChanged;

        Guid SubType { get; }

        string SpecificConfiguration { get; set; }

        bool IsOnline { get; }

        string DatabaseServer { get; }

        string DatabaseName { get; }
    }
}

namespace Genetec.Sdk.Entities
{
    using System;
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Plugins.CommonEx.Sdk;

    public class Entity : ISdkEntity
    {
        private State runningState;

        public Entity(EntityType entityType)
        {
            EntityType = entityType;
        }

        public Guid Guid { get; } = Guid.NewGuid();

        public string Name { get; set; }

        public EntityType EntityType { get; }

        /// <summary>
        /// Guid of the role that owns this entity; Guid.Empty when no role owns it.
        /// </summary>
        public Guid OwnerRole { get; set; }

        public State RunningState
        {
            get { return runningState; }
            set { Change(ref runningState, value); }
        }

        internal SdkEngine Engine { get; set; }

        protected void Change<T>(ref T field, T value)
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            Engine?.OnEntityChanged(this);
        }
    }

    public class Role : Entity, ISdkRole
    {
        private string specificConfiguration;
        private bool isOnline;

        public Role()
            : base(EntityType.Role)
        {
        }

        public event EventHandler IsOnlineChanged;

        public Guid SubType { get; set; }

        public string SpecificConfiguration
        {
            get { return specificConfiguration; }
            set { Change(ref specificConfiguration, value); }
        }

        public bool IsOnline
        {
            get
            {
                return isOnline;
            }
            set
            {
                if (isOnline == value)
                {
                    return;
                }

                isOnline = value;
                IsOnlineChanged?.Invoke(this, EventArgs.Empty);
                Engine?.OnEntityChanged(this);
            }
        }

        public string DatabaseServer { get; set; }

        public string DatabaseName { get; set; }
    }
}
