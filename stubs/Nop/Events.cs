// Stand-in for nopCommerce's event publishing (Nop.Core.Events, Nop.Services.Events) and the store context.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Events;

namespace Nop.Core
{
    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
    }

    /// <summary>The current store is the first store (the stand-in has one).</summary>
    public class StoreContext : IStoreContext
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreContext(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        /// <summary>
        /// Always gives the store with the lowest Id, whatever the request. nopCommerce's store
        /// context instead picks the store whose hosts match the request's host, and falls back to
        /// the first store only when none match.
        /// </summary>
        public async Task<Store> GetCurrentStoreAsync() => await _storeRepository.Table.OrderBy(s => s.Id).FirstOrDefaultAsync();
    }
}

namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EntityDeletedEvent<T> where T : BaseEntity
    {
        public EntityDeletedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    /// <summary>Hands an event to every registered consumer of its type.</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }

    public record SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
