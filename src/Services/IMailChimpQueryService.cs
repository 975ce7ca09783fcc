/*
 * Reads the shop entities and figures that MailChimpManager turns into batch operation bodies,
 * both all ids for a manual run and the rows for a given set of ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.MailChimp.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.MailChimp.Services
{
	/// <summary>
	/// Represents the query service for the data to synchronize
	/// </summary>
	public interface IMailChimpQueryService
	{
		Task<IList<int>> GetAllSubscriptionIdsAsync();

		Task<IList<int>> GetAllRegisteredCustomerIdsAsync();

		Task<IList<int>> GetAllProductIdsAsync();

		Task<IList<int>> GetAllOrderIdsAsync();

		Task<IList<NewsLetterSubscription>> GetSubscriptionsByIdsAsync(IEnumerable<int> ids);

		Task<IList<NewsLetterSubscription>> GetSubscriptionsByEmailsAsync(IEnumerable<string> emails);

		Task<IList<Customer>> GetCustomersByIdsAsync(IEnumerable<int> ids);

		Task<IList<Product>> GetProductsByIdsAsync(IEnumerable<int> ids);

		Task<IList<ProductAttributeCombination>> GetCombinationsByIdsAsync(IEnumerable<int> ids);

		Task<IList<Order>> GetOrdersByIdsAsync(IEnumerable<int> ids);

		/// <summary>
		/// The manager passes the result into GetCustomersByIdsAsync, so only the returned ids
		/// become customer bodies.
		/// </summary>
		Task<HashSet<int>> GetRegisteredCustomerIdsAsync(IEnumerable<int> customerIds);

		Task<IDictionary<string, Customer>> GetRegisteredCustomersByEmailsAsync(IEnumerable<string> emails);

		/// <summary>
		/// The manager marks a customer opted in when their e-mail is in this set for the current
		/// store.
		/// </summary>
		Task<HashSet<string>> GetSubscribedEmailsAsync(IEnumerable<string> emails, int storeId);

		/// <summary>
		/// The manager looks results up by customer and store id and uses zero count and total for
		/// a missing pair.
		/// </summary>
		Task<IDictionary<(int CustomerId, int StoreId), (int Count, decimal Total)>> GetOrderStatisticsAsync(IEnumerable<int> customerIds);

		Task<IList<int>> GetCustomerIdsWithShoppingCartAsync();

		Task<IList<ShoppingCartItem>> GetShoppingCartItemsAsync(IEnumerable<int> customerIds);

		Task<IDictionary<int, CustomerProfile>> GetCustomerProfilesAsync(IEnumerable<int> customerIds);
	}
}
