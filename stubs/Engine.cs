// Stand-in for the host program's engine: holds the entities by Guid, raises their added, removed
// and invalidated events, and runs queued updates and transactions in one FIFO queue on the
// caller's thread. An entity's change is raised through that queue, after the work that made it;
// changes made inside a transaction are raised as one invalidation batch at its end.
namespace Genetec.Internal.SdkWrapper
{
    using System;
    using Genetec.Sdk;

    public interface ISdkEntityUpdateInfo
    {
        Guid EntityGuid { get; }

        EntityType EntityType { get; }
    }
}

namespace Genetec.Internal.SdkWrapper.EventArgs
{
    using System.Collections.Generic;

    public interface ISdkEntitiesAddedEventArgs
    {
        IReadOnlyCollection<ISdkEntityUpdateInfo> Entities { get; }
    }

    public interface ISdkEntitiesRemovedEventArgs
    {
        IReadOnlyCollection<ISdkEntityUpdateInfo> Entities { get; }
    }

    public interface ISdkEntitiesInvalidatedEventArgs
    {
        IReadOnlyCollection<ISdkEntityUpdateInfo> Entities { get; }
    }
}

namespace Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions
{
    using System;
    using System.Collections.Generic;
    using Genetec.Internal.SdkWrapper;
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Internal.SdkWrapper.EventArgs;
    using Genetec.Sdk;

    public interface ISdkExtendedEngine
    {
        event EventHandler<ISdkEntitiesAddedEventArgs> EntitiesAdded;

        event EventHandler<ISdkEntitiesRemovedEventArgs> EntitiesRemoved;

        event EventHandler<ISdkEntitiesInvalidatedEventArgs> EntitiesInvalidated;

        /// <summary>
        /// Gets the entity with this Guid, or null when the engine holds none.
        /// </summary>
        ISdkEntity GetEntity(Guid guid);

        IEnumerable<T> FindAllEntitiesOfType<T>(EntityType entityType);

        void QueueUpdate(Action action);

        void QueueTransaction(Action action, Action<Exception> onException = null);

        /// <summary>
        /// Calls back with the batch's entities that still exist, grouped by entity type.
        /// </summary>
        void PrefetchNotificationBatch(
            IEnumerable<ISdkEntityUpdateInfo> updates,
            Action<IReadOnlyDictionary<EntityType, IReadOnlyCollection<ISdkEntity>>> callback);
    }
}

namespace Genetec.Plugins.CommonEx.Sdk
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Genetec.Internal.SdkWrapper;
    using Genetec.Internal.SdkWrapper.Entities;
    using Genetec.Internal.SdkWrapper.EventArgs;
    using Genetec.Plugins.CommonEx.Sdk.SdkWrapperExtensions;
    using Genetec.Sdk;
    using Genetec.Sdk.Entities;

    public class SdkEngine : ISdkExtendedEngine
    {
        private readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        private readonly Queue<Action> queue = new Queue<Action>();
        private bool isDraining;
        private List<Entity> transactionChanges;

        public event EventHandler<ISdkEntitiesAddedEventArgs> EntitiesAdded;

        public event EventHandler<ISdkEntitiesRemovedEventArgs> EntitiesRemoved;

        public event EventHandler<ISdkEntitiesInvalidatedEventArgs> EntitiesInvalidated;

        public void AddEntities(params Entity[] added)
        {
            foreach (var entity in added)
            {
                entities.Add(entity.Guid, entity);
                entity.Engine = this;
            }

            EntitiesAdded?.Invoke(this, new EntitiesEventArgs(added));
        }

        public void RemoveEntities(params Guid[] guids)
        {
            var removed = guids.Select(guid => entities[guid]).ToList();
            foreach (var entity in removed)
            {
                entities.Remove(entity.Guid);
                entity.Engine = null;
            }

            EntitiesRemoved?.Invoke(this, new EntitiesEventArgs(removed));
        }

        public ISdkEntity GetEntity(Guid guid)
        {
            Entity entity;
            return entities.TryGetValue(guid, out entity) ? entity : null;
        }

        public IEnumerable<T> FindAllEntitiesOfType<T>(EntityType entityType)
        {
            return entities.Values.Where(x => x.EntityType == entityType).OfType<T>().ToList();
        }

        public void QueueUpdate(Action action)
        {
            queue.Enqueue(action);
            if (isDraining)
            {
                return;
            }

            isDraining = true;
            try
            {
                while (queue.Count > 0)
                {
                    queue.Dequeue()();
                }
            }
            finally
            {
                isDraining = false;
            }
        }

        public void QueueTransaction(Action action, Action<Exception> onException = null)
        {
            QueueUpdate(() =>
            {
                transactionChanges = new List<Entity>();
                try
                {
                    action();
                }
                catch (Exception ex) when (onException != null)
                {
                    onException(ex);
                }
                finally
                {
                    var changed = transactionChanges;
                    transactionChanges = null;
                    if (changed.Count > 0)
                    {
                        RaiseInvalidated(changed);
                    }
                }
            });
        }

        public void PrefetchNotificationBatch(
            IEnumerable<ISdkEntityUpdateInfo> updates,
            Action<IReadOnlyDictionary<EntityType, IReadOnlyCollection<ISdkEntity>>> callback)
        {
            callback(updates.GroupBy(x => x.EntityType).ToDictionary(
                x => x.Key,
                x => (IReadOnlyCollection<ISdkEntity>)x.Select(update => GetEntity(update.EntityGuid)).Where(entity => entity != null).ToList()));
        }

        internal void OnEntityChanged(Entity entity)
        {
            if (transactionChanges == null)
            {
                RaiseInvalidated(new[] { entity });
            }
            else if (!transactionChanges.Contains(entity))
            {
                transactionChanges.Add(entity);
            }
        }

        private void RaiseInvalidated(IEnumerable<Entity> changed)
        {
            var e = new EntitiesEventArgs(changed);
            QueueUpdate(() => EntitiesInvalidated?.Invoke(this, e));
        }

        private class EntitiesEventArgs : ISdkEntitiesAddedEventArgs, ISdkEntitiesRemovedEventArgs, ISdkEntitiesInvalidatedEventArgs
        {
            public EntitiesEventArgs(IEnumerable<Entity> entities)
            {
                Entities = entities.Select(x => (ISdkEntityUpdateInfo)new UpdateInfo(x.Guid, x.EntityType)).ToList();
            }

            public IReadOnlyCollection<ISdkEntityUpdateInfo> Entities { get; }
        }

        private class UpdateInfo : ISdkEntityUpdateInfo
        {
            public UpdateInfo(Guid entityGuid, EntityType entityType)
            {
                EntityGuid = entityGuid;
                EntityType = entityType;
            }

            public Guid EntityGuid { get; }

            public EntityType EntityType { get; }
        }
    }
}
