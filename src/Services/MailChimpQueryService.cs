using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.MailChimp.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Data;

namespace MelveVo.Plugin.Misc.MailChimp.Services
{
	/// <summary>
	/// Realizes query service
	/// </summary>
	public class MailChimpQueryService : IMailChimpQueryService
	{
		#region Fields

		private const int BatchSize = 500;

		private readonly ICustomerService _customerService;
		private readonly IRepository<Customer> _customerRepository;
		private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
		private readonly IRepository<NewsLetterSubscription> _subscriptionRepository;
		private readonly IRepository<Order> _orderRepository;
		private readonly IRepository<Product> _productRepository;
		private readonly IRepository<ProductAttributeCombination> _combinationRepository;
		private readonly IRepository<ShoppingCartItem> _shoppingCartItemRepository;
		private readonly IRepository<GenericAttribute> _genericAttributeRepository;
		private int? _registeredRoleId;

		#endregion Fields

		#region Constructors

		public MailChimpQueryService(
			ICustomerService customerService,
			IRepository<Customer> customerRepository,
			IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
			IRepository<NewsLetterSubscription> subscriptionRepository,
			IRepository<Order> orderRepository,
			IRepository<Product> productRepository,
			IRepository<ProductAttributeCombination> combinationRepository,
			IRepository<ShoppingCartItem> shoppingCartItemRepository,
			IRepository<GenericAttribute> genericAttributeRepository)
		{
			_customerService = customerService;
			_customerRepository = customerRepository;
			_customerRoleMappingRepository = customerRoleMappingRepository;
			_subscriptionRepository = subscriptionRepository;
			_orderRepository = orderRepository;
			_productRepository = productRepository;
			_combinationRepository = combinationRepository;
			_shoppingCartItemRepository = shoppingCartItemRepository;
			_genericAttributeRepository = genericAttributeRepository;
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// Gets registered customer role identifier
		/// </summary>
		/// <returns>Task</returns>
		private async Task<int> GetRegisteredRoleIdAsync()
		{
			return _registeredRoleId
				??= (await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName))?.Id ?? 0;
		}

		/// <summary>
		/// Fetches entities by identifiers.
		/// </summary>
		/// <param name="repository">Repository.</param>
		/// <param name="ids">Identifiers.</param>
		/// <param name="filter">Filter.</param>
		/// <returns>Task.</returns>
		private static async Task<IList<TEntity>> FetchEntitiesByIdsAsync<TEntity>(
			IRepository<TEntity> repository,
			IEnumerable<int> ids,
			System.Linq.Expressions.Expression<System.Func<TEntity, bool>> filter = null) where TEntity : Nop.Core.BaseEntity
		{
			var result = new List<TEntity>();

			foreach (var chunk in ids.Where(id => id > 0).Distinct().Chunk(BatchSize))
			{
				var query = repository.Table.Where(e => chunk.Contains(e.Id));

				if (filter != null)
					query = query.Where(filter);

				var items = await query.ToListAsync();
				result.AddRange(items);
			}

			return result;
		}

		/// <summary>
		/// Chunks distinct non-empty emails.
		/// </summary>
		/// <param name="source">Source emails.</param>
		/// <returns>Chunked emails.</returns>
		private static IEnumerable<string[]> ChunkDistinctEmails(IEnumerable<string> source)
		{
			return source
				.Where(email => !string.IsNullOrWhiteSpace(email))
				.Select(email => email.Trim())
				.Distinct(System.StringComparer.OrdinalIgnoreCase)
				.Chunk(BatchSize);
		}

		/// <summary>
		/// Gets all newsletter subscription identifiers.
		/// </summary>
		/// <returns>Task.</returns>
		public virtual async Task<IList<int>> GetAllSubscriptionIdsAsync()
		{
			return await _subscriptionRepository.Table.Select(p => p.Id).ToListAsync();
		}

		/// <summary>
		/// Gets all registered customer identifiers.
		/// </summary>
		/// <returns>Task.</returns>
		public virtual async Task<IList<int>> GetAllRegisteredCustomerIdsAsync()
		{
			var registeredRoleId = await GetRegisteredRoleIdAsync();

			var query = from customer in _customerRepository.Table
						join mapping in _customerRoleMappingRepository.Table
							on customer.Id equals mapping.CustomerId
						where mapping.CustomerRoleId == registeredRoleId &&
							  !customer.Deleted &&
							  customer.Email != null &&
							  customer.Email != string.Empty
						select customer.Id;

			return await query.Distinct().ToListAsync();
		}

		/// <summary>
		/// Gets all product identifiers.
		/// </summary>
		/// <returns>Task.</returns>
		public virtual async Task<IList<int>> GetAllProductIdsAsync()
		{
			return await _productRepository.Table
				.Where(p => !p.Deleted)
				.Select(p => p.Id)
				.ToListAsync();
		}

		/// <summary>
		/// Gets all order identifiers.
		/// </summary>
		/// <returns>Task.</returns>
		public virtual async Task<IList<int>> GetAllOrderIdsAsync()
		{
			return await _orderRepository.Table
				.Where(p => !p.Deleted)
				.Select(p => p.Id)
				.ToListAsync();
		}

		/// <summary>
		/// Gets newsletter subscriptions by identifiers.
		/// </summary>
		/// <param name="ids">Newsletter subscription identifiers.</param>
		/// <returns>Task.</returns>
		public virtual Task<IList<NewsLetterSubscription>> GetSubscriptionsByIdsAsync(IEnumerable<int> ids)
		{
			return FetchEntitiesByIdsAsync(_subscriptionRepository, ids);
		}

		/// <summary>
		/// Gets newsletter subscriptions by emails.
		/// </summary>
		/// <param name="emails">Emails.</param>
		/// <returns>Task.</returns>
		public virtual async Task<IList<NewsLetterSubscription>> GetSubscriptionsByEmailsAsync(IEnumerable<string> emails)
		{
			var result = new List<NewsLetterSubscription>();

			foreach (var chunk in ChunkDistinctEmails(emails))
			{
				var subscriptions = await _subscriptionRepository.Table
					.Where(p => chunk.Contains(p.Email))
					.ToListAsync();

				result.AddRange(subscriptions);
			}

			return result;
		}

		/// <summary>
		/// Gets customers by identifiers.
		/// </summary>
		/// <param name="ids">Customer identifiers.</param>
		/// <returns>Task.</returns>
		public virtual Task<IList<Customer>> GetCustomersByIdsAsync(IEnumerable<int> ids)
		{
			return FetchEntitiesByIdsAsync(_customerRepository, ids, customer => !customer.Deleted);
		}

		/// <summary>
		/// Gets products by identifiers.
		/// </summary>
		/// <param name="ids">Product identifiers.</param>
		/// <returns>Task.</returns>
		public virtual Task<IList<Product>> GetProductsByIdsAsync(IEnumerable<int> ids)
		{
			return FetchEntitiesByIdsAsync(_productRepository, ids, product => !product.Deleted);
		}

		/// <summary>
		/// Gets combinations by identifiers.
		/// </summary>
		/// <param name="ids">Combination identifiers.</param>
		/// <returns>Task.</returns>
		public virtual Task<IList<ProductAttributeCombination>> GetCombinationsByIdsAsync(IEnumerable<int> ids)
		{
			return FetchEntitiesByIdsAsync(_combinationRepository, ids);
		}

		/// <summary>
		/// Gets orders by identifiers.
		/// </summary>
		/// <param name="ids">Order identifiers.</param>
		/// <returns>Task.</returns>
		public virtual Task<IList<Order>> GetOrdersByIdsAsync(IEnumerable<int> ids)
		{
			return FetchEntitiesByIdsAsync(_orderRepository, ids, order => !order.Deleted);
		}

		/// <summary>
		/// Gets registered customer identifiers.
		/// </summary>
		/// <param name="customerIds">Customer identifiers.</param>
		/// <returns>Task.</returns>
		public virtual async Task<HashSet<int>> GetRegisteredCustomerIdsAsync(IEnumerable<int> customerIds)
		{
			var registeredRoleId = await GetRegisteredRoleIdAsync();
			var result = new HashSet<int>();

			foreach (var chunk in customerIds.Where(id => id > 0).Distinct().Chunk(BatchSize))
			{
				var ids = await _customerRoleMappingRepository.Table
					.Where(m => m.CustomerRoleId == registeredRoleId && chunk.Contains(m.CustomerId))
					.Select(m => m.CustomerId)
					.ToListAsync();

				result.UnionWith(ids);
			}

			return result;
		}

		/// <summary>
		/// Gets registered customers by their emails.
		/// </summary>
		/// <param name="emails">Emails.</param>
		/// <returns>Task.</returns>
		public virtual async Task<IDictionary<string, Customer>> GetRegisteredCustomersByEmailsAsync(IEnumerable<string> emails)
		{
			var registeredRoleId = await GetRegisteredRoleIdAsync();
			var result = new Dictionary<string, Customer>(System.StringComparer.OrdinalIgnoreCase);

			foreach (var chunk in ChunkDistinctEmails(emails))
			{
				var query =
					from customer in _customerRepository.Table
					join m in
						_customerRoleMappingRepository.Table
						on customer.Id equals m.CustomerId
					where
						m.CustomerRoleId == registeredRoleId && !customer.Deleted &&
						chunk.Contains(customer.Email)
					select customer;

				var items = await query.ToListAsync();

				foreach (var item in items)
					result.TryAdd(item.Email, item);
			}

			return result;
		}

		/// <summary>
		/// Gets subscribed emails.
		/// </summary>
		/// <param name="emails">Emails.</param>
		/// <param name="storeId">Store identifier.</param>
		/// <returns>Task.</returns>
		public virtual async Task<HashSet<string>> GetSubscribedEmailsAsync(IEnumerable<string> emails, int storeId)
		{
			var result = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

			foreach (var chunk in ChunkDistinctEmails(emails))
			{
				var subscribedEmails = await _subscriptionRepository.Table
					.Where(p => p.Active && p.StoreId == storeId && chunk.Contains(p.Email))
					.Select(p => p.Email)
					.ToListAsync();

				result.UnionWith(subscribedEmails);
			}

			return result;
		}

		/// <summary>
		/// Gets order statistics.
		/// </summary>
		/// <param name="customerIds">Customer identifiers.</param>
		/// <returns>Task.</returns>
		public virtual async Task<IDictionary<(int CustomerId, int StoreId), (int Count, decimal Total)>> GetOrderStatisticsAsync(IEnumerable<int> customerIds)
		{
			var result = new Dictionary<(int CustomerId, int StoreId), (int Count, decimal Total)>();

			foreach (var chunk in customerIds.Where(id => id > 0).Distinct().Chunk(BatchSize))
			{
				var stats = await _orderRepository.Table
					.Where(order => !order.Deleted && chunk.Contains(order.CustomerId))
					.GroupBy(order => new { order.CustomerId, order.StoreId })
					.Select(group => new
					{
						group.Key.CustomerId,
						group.Key.StoreId,
						Count = group.Count(),
						Total = group.Sum(order => order.OrderTotal)
					})
					.ToListAsync();

				foreach (var stat in stats)
					result[(stat.CustomerId, stat.StoreId)] = (stat.Count, stat.Total);
			}

			return result;
		}

		/// <summary>
		/// Gets customer identifiers with shopping cart.
		/// </summary>
		/// <returns>Task.</returns>
		public virtual async Task<IList<int>> GetCustomerIdsWithShoppingCartAsync()
		{
			const int cartTypeId = (int)ShoppingCartType.ShoppingCart;

			return await _shoppingCartItemRepository.Table
				.Where(item => item.ShoppingCartTypeId == cartTypeId)
				.Select(item => item.CustomerId)
				.Distinct()
				.ToListAsync();
		}

		/// <summary>
		/// Gets shopping cart items.
		/// </summary>
		/// <param name="customerIds">Customer identifiers.</param>
		/// <returns>Task.</returns>
		public virtual async Task<IList<ShoppingCartItem>> GetShoppingCartItemsAsync(IEnumerable<int> customerIds)
		{
			const int cartTypeId = (int)ShoppingCartType.ShoppingCart;
			var result = new List<ShoppingCartItem>();

			foreach (var chunk in customerIds.Where(id => id > 0).Distinct().Chunk(BatchSize))
			{
				var items = await _shoppingCartItemRepository.Table
					.Where(item => item.ShoppingCartTypeId == cartTypeId && chunk.Contains(item.CustomerId))
					.ToListAsync();

				result.AddRange(items);
			}

			return result;
		}

		/// <summary>
		/// Gets customer profiles.
		/// </summary>
		/// <param name="customerIds">Customer identifiers.</param>
		/// <returns>Task.</returns>
		public virtual async Task<IDictionary<int, CustomerProfile>> GetCustomerProfilesAsync(IEnumerable<int> customerIds)
		{
			const string keyGroup = nameof(Customer);
			var result = new Dictionary<int, CustomerProfile>();

			foreach (var chunk in customerIds.Where(id => id > 0).Distinct().Chunk(BatchSize))
			{
				var query = _genericAttributeRepository.Table
					.Where(attribute => attribute.KeyGroup == keyGroup && chunk.Contains(attribute.EntityId));

				var attributes = await query.ToListAsync();

				foreach (var attribute in attributes)
				{
					if (!result.TryGetValue(attribute.EntityId, out var profile))
						result[attribute.EntityId] = profile = new CustomerProfile();

					profile.Apply(attribute.Key, attribute.Value, attribute.StoreId);
				}
			}

			return result;
		}

		#endregion Methods
	}
}
