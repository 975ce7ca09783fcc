/*
 * Synchronizes the shops' newsletter subscriptions and, where enabled, customers, products, orders
 * and carts with MailChimp, and handles the webhooks MailChimp calls back. SynchronizeAsync walks
 * each store with a configured list and has AddOperationsAsync turn either all entities or the
 * pending synchronization records into batch PUT and DELETE operations; it then posts them in
 * chunks, stores the batch ids and deletes the records it read. HandleBatchWebhookAsync later logs
 * the failed operations of a pending batch, and HandleWebhookAsync writes member changes back to
 * subscriptions. Every request goes through SendAsync, which builds the URL and authorization from
 * the current API key that UseApiKey can replace.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.MailChimp.Domain;
using MelveVo.Plugin.Misc.MailChimp.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.MailChimp.Services
{
    /// <summary>
    /// Represents the manager that talks to MailChimp API
    /// </summary>
    public class MailChimpManager
    {
        #region Fields

        /// <summary>
        /// Currency sent with every store, order and cart body.
        /// </summary>
        private const string CurrencyCode = "USD";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IMailChimpQueryService _mailChimpQueryService;
        private readonly IRepository<NewsLetterSubscription> _subscriptionRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;
        private readonly ISettingService _settingService;
        private readonly IStoreService _storeService;
        private readonly ISynchronizationRecordService _synchronizationRecordService;
        private readonly IWebHelper _webHelper;
        private readonly MailChimpConnectorSettings _mailChimpSettings;
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Records read by AddOperationsAsync during SynchronizeAsync; they are deleted only after
        /// every batch was posted, so a run that throws before then leaves them for the next run.
        /// </summary>
        private readonly List<MailChimpSynchronizationRecord> _records = new();
        /// <summary>
        /// Start from the saved settings; UseApiKey replaces both for the later requests and the
        /// webhook URL of this instance.
        /// </summary>
        private string _apiKey;
        private string _webhookKey;

        #endregion

        #region Ctor

        public MailChimpManager(IHttpClientFactory httpClientFactory,
            IMailChimpQueryService mailChimpQueryService,
            IRepository<NewsLetterSubscription> subscriptionRepository,
            IRepository<OrderItem> orderItemRepository,
            IRepository<ProductAttributeCombination> combinationRepository,
            ISettingService settingService,
            IStoreService storeService,
            ISynchronizationRecordService synchronizationRecordService,
            IWebHelper webHelper,
            MailChimpConnectorSettings mailChimpSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpClientFactory = httpClientFactory;
            _mailChimpQueryService = mailChimpQueryService;
            _subscriptionRepository = subscriptionRepository;
            _orderItemRepository = orderItemRepository;
            _combinationRepository = combinationRepository;
            _settingService = settingService;
            _storeService = storeService;
            _synchronizationRecordService = synchronizationRecordService;
            _webHelper = webHelper;
            _mailChimpSettings = mailChimpSettings;
            _zendatraLogger = zendatraLogger;
            _apiKey = mailChimpSettings.ApiKey;
            _webhookKey = mailChimpSettings.WebhookKey;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Returns the response only for a success status; any other status becomes a NopException
        /// with the status code, method, path and response text, which the public methods catch and
        /// log.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body = null)
        {
            var baseUrl = string.IsNullOrEmpty(_mailChimpSettings.ApiUrl)
                ? $"https://{_apiKey.Split('-').Last()}.api.mailchimp.com/3.0/"
                : _mailChimpSettings.ApiUrl.TrimEnd('/') + "/";
            // A relative path is resolved under the base, while an absolute URL, such as the batch
            // response body URL, replaces the base entirely.
            using var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl), path));
            // Basic authorization with user name "apikey" and the API key as password.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"apikey:{_apiKey}")));
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            var response = await _httpClientFactory.CreateClient(MailChimpDefaults.HttpClientName).SendAsync(request);
            if (!response.IsSuccessStatusCode)
                throw new NopException($"MailChimp API answered {(int)response.StatusCode} to {method} {path}: {await response.Content.ReadAsStringAsync()}");

            return response;
        }

        /// <summary>
        /// An empty response body, as a DELETE may give, becomes an empty object instead of a parse
        /// error.
        /// </summary>
        private async Task<JObject> RequestAsync(HttpMethod method, string path, object body = null)
        {
            using var response = await SendAsync(method, path, body);
            var content = await response.Content.ReadAsStringAsync();
            return string.IsNullOrEmpty(content) ? new JObject() : JObject.Parse(content);
        }

        private async Task LogErrorAsync(Exception exception)
        {
            await _zendatraLogger.LogMessageAsync($"{PluginLog.SystemName} error: {exception.Message}");
        }

        private static string GetSubscriberHash(string email)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())));
        }

        private string GetBatchWebhookUrl()
        {
            return $"{_webHelper.GetStoreLocation()}{MailChimpDefaults.BatchWebhookPath}";
        }

        /// <summary>
        /// Posts the webhook only when none with the same URL exists, so calling this again never
        /// registers a duplicate.
        /// </summary>
        private async Task EnsureWebhookAsync(string path, string url, object body)
        {
            var webhooks = await RequestAsync(HttpMethod.Get, path);
            if (!webhooks["webhooks"].Any(webhook => (string)webhook["url"] == url))
                await RequestAsync(HttpMethod.Post, path, body);
        }

        /// <summary>
        /// Removes every webhook under the path whose URL matches, including duplicates.
        /// </summary>
        private async Task DeleteWebhooksAsync(string path, string url)
        {
            var webhooks = await RequestAsync(HttpMethod.Get, path);
            foreach (var webhook in webhooks["webhooks"].Where(webhook => (string)webhook["url"] == url))
                await RequestAsync(HttpMethod.Delete, $"{path}/{webhook["id"]}");
        }

        /// <summary>
        /// Adds the operations for the changed entities of one type: all entities on manual synchronization, else the pending records
        /// </summary>
        private async Task AddOperationsAsync(List<object> operations, bool manual, EntityType entityType, string path,
            Func<Task<IList<int>>> getAllIds, Func<IList<int>, Task<IEnumerable<(string Id, object Body)>>> getBodies)
        {
            // Records of all operation types for this entity type are read and remembered, so
            // SynchronizeAsync deletes them even on a manual run, where they are not used to pick
            // ids.
            var records = await _synchronizationRecordService.GetRecordsAsync(entityType);
            _records.AddRange(records);

            // A manual run sends every entity; otherwise create and update records give the ids,
            // each once, e.g. records Update 5, Create 5 and Delete 8 give ids [5] here.
            var ids = manual
                ? await getAllIds()
                : records.Where(record => record.OperationType != OperationType.Delete).Select(record => record.EntityId).Distinct().ToList();
            // Each body becomes a PUT, which creates or replaces the resource; the batch operation
            // carries its body as a JSON string, and operation_id lets the batch results be
            // matched back to the entity.
            foreach (var (id, body) in await getBodies(ids))
                operations.Add(new { method = "PUT", path = $"/{path}/{id}", operation_id = $"{path}/{id}", body = JsonConvert.SerializeObject(body) });

            // Deletes are added on manual runs too, after the PUTs.
            foreach (var record in records.Where(record => record.OperationType == OperationType.Delete))
            {
                // Members are addressed by e-mail hash, so a deleted subscription is found by its
                // recorded e-mail, not its id.
                var id = entityType == EntityType.Subscription ? GetSubscriberHash(record.Email) : record.EntityId.ToString();
                operations.Add(new { method = "DELETE", path = $"/{path}/{id}", operation_id = $"{path}/{id}" });
            }
        }

        /// <summary>
        /// Builds member operations for the store's list from newsletter subscriptions, with names
        /// taken from the registered customer of the same e-mail.
        /// </summary>
        private async Task AddSubscriptionOperationsAsync(List<object> operations, bool manual, Store store, MailChimpConnectorSettings settings)
        {
            await AddOperationsAsync(operations, manual, EntityType.Subscription, $"lists/{settings.ListId}/members",
                _mailChimpQueryService.GetAllSubscriptionIdsAsync, async ids =>
                {
                    // Only the store's subscriptions are sent; inactive ones only when
                    // PassOnlySubscribed is off, and they then go as "unsubscribed".
                    var subscriptions = (await _mailChimpQueryService.GetSubscriptionsByIdsAsync(ids))
                        .Where(subscription => subscription.StoreId == store.Id && (subscription.Active || !settings.PassOnlySubscribed))
                        .ToList();
                    var customers = await _mailChimpQueryService.GetRegisteredCustomersByEmailsAsync(subscriptions.Select(subscription => subscription.Email));
                    var profiles = await _mailChimpQueryService.GetCustomerProfilesAsync(customers.Values.Select(customer => customer.Id));

                    return subscriptions.Select(subscription =>
                    {
                        // Guests and customers without a profile get empty merge fields.
                        var profile = customers.TryGetValue(subscription.Email, out var customer) && profiles.TryGetValue(customer.Id, out var found) ? found : null;
                        // Setting both status fields makes the PUT give a new member the same
                        // status as an existing one.
                        var status = subscription.Active ? "subscribed" : "unsubscribed";
                        return (GetSubscriberHash(subscription.Email), (object)new
                        {
                            email_address = subscription.Email,
                            status_if_new = status,
                            status,
                            merge_fields = new { FNAME = profile?.FirstName ?? string.Empty, LNAME = profile?.LastName ?? string.Empty }
                        });
                    });
                });
        }

        private async Task AddEcommerceOperationsAsync(List<object> operations, bool manual, Store store, MailChimpConnectorSettings settings)
        {
            // e.g. mask "store-{StoreId}" and store 3 give "store-3", which is used both as the
            // MailChimp store id and in every ecommerce path below.
            var storeId = settings.StoreIdMask.Replace("{StoreId}", store.Id.ToString());
            var path = $"ecommerce/stores/{storeId}";

            // The store itself is one entity: a manual run always sends it, an incremental run
            // only when a record names this store's id.
            await AddOperationsAsync(operations, manual, EntityType.Store, "ecommerce/stores",
                () => Task.FromResult<IList<int>>(new[] { store.Id }),
                ids => Task.FromResult<IEnumerable<(string, object)>>(ids.Contains(store.Id)
                    ? new[] { (storeId, (object)new { id = storeId, list_id = settings.ListId, name = store.Name, domain = store.Url, currency_code = CurrencyCode }) }
                    : Array.Empty<(string, object)>()));

            await AddOperationsAsync(operations, manual, EntityType.Customer, $"{path}/customers",
                _mailChimpQueryService.GetAllRegisteredCustomerIdsAsync, async ids =>
                {
                    // Ids that are not registered customers are dropped before loading, so guests
                    // never become MailChimp customers.
                    var customers = await _mailChimpQueryService.GetCustomersByIdsAsync(await _mailChimpQueryService.GetRegisteredCustomerIdsAsync(ids));
                    var subscribed = await _mailChimpQueryService.GetSubscribedEmailsAsync(customers.Select(customer => customer.Email), store.Id);
                    var statistics = await _mailChimpQueryService.GetOrderStatisticsAsync(customers.Select(customer => customer.Id));
                    var profiles = await _mailChimpQueryService.GetCustomerProfilesAsync(customers.Select(customer => customer.Id));

                    return customers.Select(customer =>
                    {
                        // A missing profile gives empty names and a missing statistic the default
                        // of zero orders and zero spent.
                        var profile = profiles.TryGetValue(customer.Id, out var found) ? found : CustomerProfile.Empty;
                        statistics.TryGetValue((customer.Id, store.Id), out var statistic);
                        return (customer.Id.ToString(), (object)new
                        {
                            id = customer.Id.ToString(),
                            email_address = customer.Email,
                            opt_in_status = subscribed.Contains(customer.Email),
                            first_name = profile.FirstName ?? string.Empty,
                            last_name = profile.LastName ?? string.Empty,
                            orders_count = statistic.Count,
                            total_spent = statistic.Total
                        });
                    });
                });

            await AddOperationsAsync(operations, manual, EntityType.Product, $"{path}/products",
                _mailChimpQueryService.GetAllProductIdsAsync, async ids =>
                {
                    var products = await _mailChimpQueryService.GetProductsByIdsAsync(ids);
                    var productIds = products.Select(product => product.Id).ToList();
                    // Combinations of all loaded products are fetched in one query and grouped; a
                    // product without combinations gets an empty group from the lookup.
                    var combinations = (await _combinationRepository.Table.Where(combination => productIds.Contains(combination.ProductId)).ToListAsync())
                        .ToLookup(combination => combination.ProductId);

                    // The product itself is always the first variant, with the product id as
                    // variant id; each combination follows as "productId-combinationId", e.g.
                    // product 7 with combination 3 gives variants "7" and "7-3", priced by the
                    // overridden price or else the product price.
                    return products.Select(product => (product.Id.ToString(), (object)new
                    {
                        id = product.Id.ToString(),
                        title = product.Name,
                        variants = combinations[product.Id]
                            .Select(combination => new { id = $"{product.Id}-{combination.Id}", title = product.Name, sku = combination.Sku, price = combination.OverriddenPrice ?? product.Price })
                            .Prepend(new { id = product.Id.ToString(), title = product.Name, sku = product.Sku, price = product.Price })
                    }));
                });

            await AddOperationsAsync(operations, manual, EntityType.Order, $"{path}/orders",
                _mailChimpQueryService.GetAllOrderIdsAsync, async ids =>
                {
                    // Orders of other stores are dropped, since each store is synchronized under
                    // its own MailChimp store.
                    var orders = (await _mailChimpQueryService.GetOrdersByIdsAsync(ids)).Where(order => order.StoreId == store.Id).ToList();
                    // Customers without an e-mail are left out, and their orders are skipped below
                    // because an order needs a customer e-mail.
                    var customers = (await _mailChimpQueryService.GetCustomersByIdsAsync(orders.Select(order => order.CustomerId)))
                        .Where(customer => !string.IsNullOrEmpty(customer.Email)).ToDictionary(customer => customer.Id);
                    var orderIds = orders.Select(order => order.Id).ToList();
                    var items = (await _orderItemRepository.Table.Where(item => orderIds.Contains(item.OrderId)).ToListAsync()).ToLookup(item => item.OrderId);

                    // Order lines name the product id as variant, which matches the first variant
                    // id sent with each product.
                    return orders.Where(order => customers.ContainsKey(order.CustomerId)).Select(order => (order.Id.ToString(), (object)new
                    {
                        id = order.Id.ToString(),
                        customer = new { id = order.CustomerId.ToString(), email_address = customers[order.CustomerId].Email },
                        currency_code = CurrencyCode,
                        order_total = order.OrderTotal,
                        lines = items[order.Id].Select(item => new
                        {
                            id = item.Id.ToString(),
                            product_id = item.ProductId.ToString(),
                            product_variant_id = item.ProductId.ToString(),
                            quantity = item.Quantity,
                            price = item.UnitPriceInclTax
                        })
                    }));
                });

            // A cart is keyed by customer id, so each customer has at most one cart per store.
            await AddOperationsAsync(operations, manual, EntityType.Cart, $"{path}/carts",
                _mailChimpQueryService.GetCustomerIdsWithShoppingCartAsync, async ids =>
                {
                    // Only cart items of this store are used, and products are loaded once for all
                    // items.
                    var items = (await _mailChimpQueryService.GetShoppingCartItemsAsync(ids)).Where(item => item.StoreId == store.Id).ToList();
                    var customers = (await _mailChimpQueryService.GetCustomersByIdsAsync(items.Select(item => item.CustomerId)))
                        .Where(customer => !string.IsNullOrEmpty(customer.Email)).ToList();
                    var products = (await _mailChimpQueryService.GetProductsByIdsAsync(items.Select(item => item.ProductId))).ToDictionary(product => product.Id);

                    return customers.Select(customer =>
                    {
                        // Items whose product no longer exists are left out; a line's price is the
                        // product's current price times quantity, e.g. 2 × 5.00 gives 10.00, and
                        // the cart total is the sum of the line prices.
                        var lines = items.Where(item => item.CustomerId == customer.Id && products.ContainsKey(item.ProductId)).Select(item => new
                        {
                            id = item.Id.ToString(),
                            product_id = item.ProductId.ToString(),
                            product_variant_id = item.ProductId.ToString(),
                            quantity = item.Quantity,
                            price = products[item.ProductId].Price * item.Quantity
                        }).ToList();
                        return (customer.Id.ToString(), (object)new
                        {
                            id = customer.Id.ToString(),
                            customer = new { id = customer.Id.ToString(), email_address = customer.Email },
                            currency_code = CurrencyCode,
                            order_total = lines.Sum(line => line.price),
                            lines
                        });
                    });
                });
        }

        #endregion

        #region Methods

        /// <summary>
        /// Use the passed API key and webhook key instead of the saved ones
        /// </summary>
        public void UseApiKey(string apiKey, string webhookKey)
        {
            // Nothing is saved; the values only hold for this instance.
            _apiKey = apiKey;
            _webhookKey = webhookKey;
        }

        /// <summary>
        /// Get account info
        /// </summary>
        /// <returns>Account name, e-mail and number of subscribers; the error message on failure</returns>
        public async Task<string> GetAccountInfoAsync()
        {
            try
            {
                // An empty path requests the API root, which answers with the account details.
                var account = await RequestAsync(HttpMethod.Get, string.Empty);
                return $"{account["account_name"]} ({account["email"]}), total subscribers: {account["total_subscribers"]}";
            }
            catch (Exception exception)
            {
                await LogErrorAsync(exception);
                // Failures are logged and their message is returned in place of the info text.
                return exception.Message;
            }
        }

        /// <summary>
        /// Get available lists (audiences)
        /// </summary>
        public async Task<IList<SelectListItem>> GetAvailableListsAsync()
        {
            try
            {
                // One page of up to 1000 lists is read.
                var lists = await RequestAsync(HttpMethod.Get, "lists?count=1000");
                return lists["lists"].Select(list => new SelectListItem((string)list["name"], (string)list["id"])).ToList();
            }
            catch (Exception exception)
            {
                await LogErrorAsync(exception);
                // Callers get null rather than an empty list on failure.
                return null;
            }
        }

        /// <summary>
        /// Get the URL of the list webhook, with the webhook key
        /// </summary>
        public Task<string> GetWebhookUrlAsync()
        {
            // The key in the URL is what FullWebhookHandler compares with the saved key before
            // handling the call.
            return Task.FromResult($"{_webHelper.GetStoreLocation()}{MailChimpDefaults.WebhookPath.Replace("{webhookKey}", _webhookKey)}");
        }

        /// <summary>
        /// Register the batch webhook and, for the passed list, the list webhook
        /// </summary>
        /// <returns>True on success; otherwise false</returns>
        public async Task<bool> PrepareWebhookAsync(string listId)
        {
            try
            {
                var batchWebhookUrl = GetBatchWebhookUrl();
                // The batch webhook is shared by all lists, so it is ensured even without a list
                // id.
                await EnsureWebhookAsync("batch-webhooks", batchWebhookUrl, new { url = batchWebhookUrl });

                if (!string.IsNullOrEmpty(listId))
                {
                    var url = await GetWebhookUrlAsync();
                    // The api source is off, so member changes this manager pushes through the API
                    // are not reported back to the list webhook.
                    await EnsureWebhookAsync($"lists/{listId}/webhooks", url, new
                    {
                        url,
                        events = new { subscribe = true, unsubscribe = true, profile = true, cleaned = true, upemail = true },
                        sources = new { user = true, admin = true, api = false }
                    });
                }

                return true;
            }
            catch (Exception exception)
            {
                await LogErrorAsync(exception);
                return false;
            }
        }

        /// <summary>
        /// Delete the batch webhook of this shop
        /// </summary>
        public Task DeleteBatchWebhookAsync()
        {
            return DeleteWebhooksAsync("batch-webhooks", GetBatchWebhookUrl());
        }

        /// <summary>
        /// Delete the list webhooks of this shop
        /// </summary>
        public async Task DeleteWebhooksAsync()
        {
            var url = await GetWebhookUrlAsync();
            // Webhooks pointing at this shop's URL are removed from every list of the account, not
            // only the configured one.
            foreach (var list in (await RequestAsync(HttpMethod.Get, "lists?count=1000"))["lists"])
                await DeleteWebhooksAsync($"lists/{list["id"]}/webhooks", url);
        }

        /// <summary>
        /// Synchronize the shop's data with MailChimp in batches
        /// </summary>
        /// <param name="manual">Whether to send all data; otherwise the pending records only</param>
        public async Task<SynchronizationResult> SynchronizeAsync(bool manual = false)
        {
            try
            {
                // Without a key no request is attempted, since SendAsync needs it for the URL and
                // authorization.
                if (string.IsNullOrEmpty(_apiKey))
                    return SynchronizationResult.Failed("MailChimp API key is not set");

                var operations = new List<object>();
                foreach (var store in await _storeService.GetAllStoresAsync())
                {
                    // Settings are loaded per store, so each store can point at its own list.
                    var settings = await _settingService.LoadSettingAsync<MailChimpConnectorSettings>(store.Id);
                    // Stores without a list, or with the empty GUID as list, are skipped.
                    if (string.IsNullOrEmpty(settings.ListId) || settings.ListId == Guid.Empty.ToString())
                        continue;

                    await AddSubscriptionOperationsAsync(operations, manual, store, settings);
                    if (settings.PassEcommerceData)
                        await AddEcommerceOperationsAsync(operations, manual, store, settings);
                }

                var result = new SynchronizationResult { Success = true, OperationCount = operations.Count };
                // Operations of all stores are posted together in chunks: 1200 operations with
                // size 500 make batches of 500, 500 and 200; Math.Max keeps a zero or negative
                // setting at 1, which Chunk needs.
                foreach (var batch in operations.Chunk(Math.Max(1, _mailChimpSettings.BatchOperationNumber)))
                    result.BatchIds.Add((string)(await RequestAsync(HttpMethod.Post, "batches", new { operations = batch }))["id"]);

                // Batch ids are stored first so that their webhooks are recognized as pending,
                // then the records read during this run are deleted.
                await _synchronizationRecordService.InsertBatchIdsAsync(result.BatchIds);
                await _synchronizationRecordService.DeleteRecordsAsync(_records.Select(record => record.Id));

                return result;
            }
            catch (Exception exception)
            {
                await LogErrorAsync(exception);
                return SynchronizationResult.Failed(exception.Message);
            }
        }

        /// <summary>
        /// Get the number of finished operations of the batch
        /// </summary>
        /// <returns>The number when the batch is finished; otherwise null</returns>
        public async Task<int?> GetFinishedBatchOperationNumberAsync(string batchId)
        {
            try
            {
                var batch = await RequestAsync(HttpMethod.Get, $"batches/{batchId}");
                // Null means either that the batch is not finished yet or that the request failed.
                return (string)batch["status"] == "finished" ? (int)batch["finished_operations"] : null;
            }
            catch (Exception exception)
            {
                await LogErrorAsync(exception);
                return null;
            }
        }

        /// <summary>
        /// Handle the batch webhook: log the failed operations of a finished pending batch and forget the batch
        /// </summary>
        public async Task HandleBatchWebhookAsync(IFormCollection form)
        {
            var batchId = form["data[id]"].ToString();
            // Only completion events for a batch this shop posted and still holds are handled, so
            // a repeated webhook does nothing.
            if (form["type"] != "batch_operation_completed" || !await _synchronizationRecordService.IsBatchPendingAsync(batchId))
                return;

            // The response body URL is absolute and points at a gzip-compressed tar archive of the
            // operation results.
            using var response = await SendAsync(HttpMethod.Get, form["data[response_body_url]"]);
            await using var archive = new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress);
            using var reader = new TarReader(archive);
            // Entries without data, such as directories, are skipped; each other entry holds a
            // JSON array of operation results.
            while (await reader.GetNextEntryAsync() is { } entry)
            {
                if (entry.DataStream == null)
                    continue;

                var results = JsonConvert.DeserializeObject<List<OperationResult>>(await new StreamReader(entry.DataStream).ReadToEndAsync());
                // A result counts as failed unless its status code starts with "2", so a missing
                // status code is logged as a failure too.
                foreach (var result in results.Where(result => result.StatusCode?.StartsWith('2') != true))
                    await _zendatraLogger.LogMessageAsync($"MailChimp batch {batchId}: operation {result.OperationId} failed with {result.StatusCode}. {result.ResponseString}");
            }

            // Deleting the id makes later webhooks for this batch return early.
            await _synchronizationRecordService.DeleteBatchIdAsync(batchId);
        }

        /// <summary>
        /// Handle the list webhook: apply the change to the shop's subscriptions of the stores that use the list
        /// </summary>
        public async Task HandleWebhookAsync(IFormCollection form)
        {
            var type = form["type"].ToString();
            // An e-mail change is found under the old address, since the subscription still holds
            // it.
            var email = (type == "upemail" ? form["data[old_email]"] : form["data[email]"]).ToString();
            foreach (var store in await _storeService.GetAllStoresAsync())
            {
                // Only stores whose saved list matches the event's list are touched, and each of
                // them is updated when several share the list.
                if ((await _settingService.LoadSettingAsync<MailChimpConnectorSettings>(store.Id)).ListId != form["data[list_id]"])
                    continue;

                var subscription = await _subscriptionRepository.Table
                    .Where(item => item.Email == email && item.StoreId == store.Id).FirstOrDefaultAsync();
                if (subscription == null)
                {
                    // An unknown address is only added on a subscribe event; other events for it
                    // change nothing.
                    if (type == "subscribe")
                        await _subscriptionRepository.InsertAsync(new NewsLetterSubscription { Email = email, Active = true, StoreId = store.Id });
                    continue;
                }

                //a profile change touches MailChimp's merge fields only, which the subscription doesn't hold
                subscription.Active = type == "subscribe" || (subscription.Active && type is "profile" or "upemail");
                if (type == "upemail")
                    subscription.Email = form["data[new_email]"];
                await _subscriptionRepository.UpdateAsync(subscription);
            }
        }

        #endregion
    }
}
