/*
 * Holds an agent role's configuration on top of the shared plugin settings: the owning master's
 * GUID, a capacity and a maximum CPU percentage, all serialized as data members. Each of the three
 * values is write-once. Its nullable backing field starts unset, and the first set or the first
 * get fills it, with a get filling in Guid.Empty or 0. Any later set throws. New values are
 * therefore made through the constructors or Clone rather than by assignment, and equality and
 * hashing compare the base settings plus all three values.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Configurations
{
    using System;
    using System.Runtime.Serialization;
    using Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions;

    /// <summary>
    /// The contract namespace and name are given explicitly, so the serialized XML keeps this
    /// namespace whatever the CLR namespace of the class is.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Genetec.Plugins.CommonEx.MasterAgent.Configurations", Name = nameof(AgentPluginConfiguration))]
    public class AgentPluginConfiguration : SdkPluginConfiguration
    {
        /// <summary>
        /// Backing fields are kept out of the contract; null means the value has been neither set
        /// nor read, which is how the setters tell a first assignment from a second.
        /// </summary>
        [IgnoreDataMember]
        private Guid? _ownerGuid;
        [IgnoreDataMember]
        private int? _capacity;
        [IgnoreDataMember]
        private int? _maxCpuPercentage;

        [DataMember]
        public Guid OwnerGuid
        {
            // Reading an unset value stores Guid.Empty, so any get makes a later set throw; for
            // example, reading OwnerGuid on a fresh instance returns Guid.Empty, and then
            // assigning OwnerGuid throws InvalidOperationException.
            get { return (this._ownerGuid ?? (this._ownerGuid = Guid.Empty)).Value; }
            set
            {
                if (this._ownerGuid.HasValue)
                {
                    throw new InvalidOperationException();
                }
                this._ownerGuid = value;
            }
        }

        [DataMember]
        public int Capacity
        {
            get { return (this._capacity ?? (this._capacity = 0)).Value; }
            set
            {
                if (this._capacity.HasValue)
                {
                    throw new InvalidOperationException();
                }
                this._capacity = value;
            }
        }


        [DataMember]
        public int MaxCpuPercentage
        {
            get { return (this._maxCpuPercentage ?? (this._maxCpuPercentage = 0)).Value; }
            set
            {
                if (this._maxCpuPercentage.HasValue)
                {
                    throw new InvalidOperationException();
                }
                this._maxCpuPercentage = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the AgentPluginConfiguration class.
        /// </summary>
        public AgentPluginConfiguration()
        {
        }

        /// <summary>
        /// Copies the raw nullable fields, so values still unset in other stay unset here and can
        /// still be assigned once.
        /// </summary>
        public AgentPluginConfiguration(AgentPluginConfiguration other)
            : base(other)
        {
            _ownerGuid = other._ownerGuid;
            _capacity = other._capacity;
            _maxCpuPercentage = other._maxCpuPercentage;
        }
        
        public AgentPluginConfiguration(string version, bool? launchDebugger, Guid? ownerGuid, int? capacity, int? maxCpuPercentage)
            : base(version, launchDebugger)
        {
            _ownerGuid = ownerGuid;
            _capacity = capacity;
            _maxCpuPercentage = maxCpuPercentage;

        }

        /// <summary>
        /// Both arguments must be non-null; an unset owner reads as Guid.Empty, so two
        /// configurations that never set an owner count as unchanged.
        /// </summary>
        public static bool OwnerHasChanged(AgentPluginConfiguration oldValue, AgentPluginConfiguration newValue)
        {
            return !Equals(
                oldValue.OwnerGuid,
                newValue.OwnerGuid
            );
        }

        /// <summary>
        /// Each null argument falls back to this instance's value read through its getter, so the
        /// copy has all three values set, and any unset value here becomes fixed at its default by
        /// the call; for example, Clone(ownerGuid: g) keeps Capacity and MaxCpuPercentage and
        /// replaces only the owner.
        /// </summary>
        public AgentPluginConfiguration Clone(int? capacity = default(int?), int? maxCpuPercentage = default(int?), Guid? ownerGuid = default(Guid?), bool? launchDebugger = default(bool?), string version = null)
        {
            return new AgentPluginConfiguration(
                version ?? this.Version,
                launchDebugger ?? this.LaunchDebugger,
                ownerGuid ?? this.OwnerGuid,
                capacity ?? this.Capacity,
                maxCpuPercentage ?? this.MaxCpuPercentage);
        }

        public bool Equals(AgentPluginConfiguration other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return base.Equals(other)
                && this.OwnerGuid == other.OwnerGuid
                && this.Capacity == other.Capacity
                && this.MaxCpuPercentage == other.MaxCpuPercentage;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact-type check keeps a derived configuration from comparing equal to a base
            // instance holding the same values.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((AgentPluginConfiguration)obj);
        }

        public override int GetHashCode()
        {
            return ((((base.GetHashCode() * 397) ^ this.OwnerGuid.GetHashCode()) * 397) ^ this.Capacity.GetHashCode()) * 397 ^ this.MaxCpuPercentage.GetHashCode();
        }
    }
}
