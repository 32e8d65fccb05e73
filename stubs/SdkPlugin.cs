// Stand-in for the shared plug-in library's configured plugin: a config service that reads the
// role's stored configuration through the plugin's serializer and raises Modified when it changes.
namespace Genetec.Shared
{
    using System;

    public class UpdatedEventArgs<T> : EventArgs
    {
        public UpdatedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; }

        public T NewValue { get; }
    }
}

namespace Genetec.Shared.Serialization
{
    public interface ICustomSerializer<T>
    {
        T Deserialize(string value);
    }
}

namespace Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Internal.SdkWrapper.EventArgs;
    using Genetec.Shared;
    using Genetec.Shared.Serialization;

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Genetec.Plugins.CommonEx.Sdk")]
    public class SdkPluginConfiguration
    {
        public SdkPluginConfiguration()
        {
        }

        public SdkPluginConfiguration(SdkPluginConfiguration other)
            : this(other.Version, other.LaunchDebugger)
        {
        }

        public SdkPluginConfiguration(string version, bool? launchDebugger)
        {
            Version = version;
            LaunchDebugger = launchDebugger ?? false;
        }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public bool LaunchDebugger { get; set; }

        public bool Equals(SdkPluginConfiguration other)
        {
            return other != null && Version == other.Version && LaunchDebugger == other.LaunchDebugger;
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType() && Equals((SdkPluginConfiguration)obj);
        }

        public override int GetHashCode()
        {
            return ((Version?.GetHashCode() ?? 0) * 397) ^ LaunchDebugger.GetHashCode();
        }
    }

    public sealed class ConfigService<TConfig, TSerializer> : IDisposable
        where TSerializer : ICustomSerializer<TConfig>, new()
    {
        private readonly ISdkExtendedEngine engine;
        private readonly ISdkRole role;
        private string storedConfiguration;

        public ConfigService(ISdkExtendedEngine engine, Guid roleGuid)
        {
            this.engine = engine;
            role = (ISdkRole)engine.GetEntity(roleGuid);
            storedConfiguration = role.SpecificConfiguration;
            Settings = new TSerializer().Deserialize(storedConfiguration);
            engine.EntitiesInvalidated += OnEntitiesInvalidated;
        }

        public event EventHandler<UpdatedEventArgs<TConfig>> Modified;

        public TConfig Settings { get; private set; }

        public void Dispose()
        {
            engine.EntitiesInvalidated -= OnEntitiesInvalidated;
        }

        private void OnEntitiesInvalidated(object sender, ISdkEntitiesInvalidatedEventArgs e)
        {
            if (!e.Entities.Any(x => x.EntityGuid == role.Guid) || role.SpecificConfiguration == storedConfiguration)
            {
                return;
            }

            storedConfiguration = role.SpecificConfiguration;
            var oldValue = Settings;
            Settings = new TSerializer().Deserialize(storedConfiguration);
            Modified?.Invoke(this, new UpdatedEventArgs<TConfig>(oldValue, Settings));
        }
    }

    public abstract class SdkPlugin<TConfig, TSerializer> : Genetec.Shared.Sdk.Plugin.Plugin
        where TConfig : SdkPluginConfiguration, new()
        where TSerializer : ICustomSerializer<TConfig>, new()
    {
        protected ConfigService<TConfig, TSerializer> ConfigService { get; private set; }

        protected override void OnPluginLoaded()
        {
            ConfigService = new ConfigService<TConfig, TSerializer>(Engine, PluginGuid);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ConfigService?.Dispose();
            }
        }
    }
}
