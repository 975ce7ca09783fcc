// Stand-in for MailChimp's API v3 on loopback, not MailChimp's code: it keeps lists, members, webhooks, ecommerce stores
// (customers, products, orders, carts) and batches in memory, runs batch operations, keeps their results as tar.gz and
// posts MailChimp's webhook forms. Basic auth with the configured API key.
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

await MailChimpApiStandIn.Build(args).RunAsync();

public class MailChimpApiStandIn(IHttpClientFactory httpClientFactory, IConfiguration configuration)
{
    //fields required to create a resource in a collection
    private static readonly Dictionary<string, string[]> _required = new()
    {
        ["lists"] = ["name"],
        ["members"] = ["email_address"],
        ["webhooks"] = ["url"],
        ["batch-webhooks"] = ["url"],
        ["stores"] = ["list_id", "name", "currency_code"],
        ["customers"] = ["email_address", "opt_in_status"],
        ["products"] = ["title", "variants"],
        ["orders"] = ["customer", "currency_code", "order_total", "lines"],
        ["carts"] = ["customer", "currency_code", "order_total", "lines"]
    };

    private readonly Dictionary<string, JObject> _items = [];
    private readonly Dictionary<string, byte[]> _batchResults = [];
    private Task _batchQueue = Task.CompletedTask;
    private Task _webhookQueue = Task.CompletedTask;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton<MailChimpApiStandIn>();
        var app = builder.Build();
        app.Map("/3.0/{**path}", async (HttpContext context, string path, MailChimpApiStandIn api) =>
        {
            //any user name, the API key as password
            var authorization = context.Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Basic ") || Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2).Last() != app.Configuration["ApiKey"])
                return Results.Content(Error(401, "API Key Invalid").ToString(), "application/json", statusCode: 401);

            var body = context.Request.ContentLength > 0 ? JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) : null;
            var baseUrl = $"{context.Request.Scheme}://{context.Request.Host}/3.0/";
            if (context.Request.Method == "GET" && api._batchResults.TryGetValue(path ?? string.Empty, out var archive))
                return Results.File(archive, "application/gzip");

            // Requests made straight to this route pass false, so list webhooks treat their member
            // changes as coming from the admin source and only batch operations count as API
            // changes; MailChimp reports changes made through its API as source api.
            var (status, result) = api.Execute(context.Request.Method, path ?? string.Empty, body, baseUrl, false);
            return Results.Content(result?.ToString(Formatting.None) ?? string.Empty, "application/json", statusCode: status);
        });
        return app;
    }

    private static JObject Error(int status, string title, string detail = null) =>
        new() { ["type"] = "about:blank", ["title"] = title, ["status"] = status, ["detail"] = detail ?? title };

    private static string Hash(string email) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())));

    private IEnumerable<JObject> Children(string collection) =>
        _items.Where(item => item.Key.StartsWith(collection + "/") && !item.Key[(collection.Length + 1)..].Contains('/')).Select(item => item.Value);

    private void PostForm(string url, Dictionary<string, string> form)
    {
        form["fired_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        //webhooks go out one after another, in the order their changes came
        _webhookQueue = _webhookQueue.ContinueWith(_ => httpClientFactory.CreateClient().PostAsync(url, new FormUrlEncodedContent(form))).Unwrap().ContinueWith(_ => { });
    }

    /// <summary>Posts a list webhook's form for a member change to the list's webhooks that want it from that source</summary>
    private void NotifyListWebhooks(string listId, string type, bool fromApi, Dictionary<string, string> data)
    {
        foreach (var webhook in Children($"lists/{listId}/webhooks")
            .Where(webhook => webhook["events"]?.Value<bool>(type) == true && webhook["sources"]?.Value<bool>(fromApi ? "api" : "admin") == true))
        {
            var form = data.ToDictionary(item => $"data[{item.Key}]", item => item.Value);
            form["type"] = type;
            form["data[list_id]"] = listId;
            PostForm((string)webhook["url"], form);
        }
    }

    public (int Status, JToken Body) Execute(string method, string path, JObject body, string baseUrl, bool fromApi)
    {
        lock (_items)
        {
            var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var key = string.Join('/', segments);
            // The account id and e-mail are fixed in this stub, whereas MailChimp returns the
            // account's own values.
            if (key.Length == 0 && method == "GET")
                return (200, new JObject
                {
                    ["account_id"] = "standin",
                    ["account_name"] = configuration["AccountName"],
                    ["email"] = "owner@example.com",
                    ["total_subscribers"] = _items.Where(item => item.Key.Contains("/members/")).Count(item => (string)item.Value["status"] == "subscribed")
                });

            //"ecommerce/stores/…" nests like "lists/…": collections at odd depths
            var depth = segments.Length - (segments.FirstOrDefault() == "ecommerce" ? 1 : 0);
            var isCollection = depth % 2 == 1;
            var collection = isCollection ? key : string.Join('/', segments[..^1]);
            var collectionName = collection.Split('/').Last();

            if (key == "batches" && method == "POST")
                return (200, StartBatch(body, baseUrl));

            var parent = string.Join('/', collection.Split('/')[..^1]);
            if (depth > 2 && !_items.ContainsKey(parent))
                return (404, Error(404, "Resource Not Found", $"The requested resource {parent} could not be found."));

            if (isCollection && method == "GET")
            {
                // All children come back at once with no paging, unlike MailChimp, which returns
                // 10 per page unless count and offset say otherwise.
                var items = new JArray(Children(key));
                return (200, new JObject { [collectionName == "batch-webhooks" ? "webhooks" : collectionName] = items, ["total_items"] = items.Count });
            }

            _items.TryGetValue(key, out var existing);
            switch (method)
            {
                case "GET":
                    return existing == null ? (404, Error(404, "Resource Not Found")) : (200, existing);
                case "DELETE":
                    if (existing == null)
                        return (404, Error(404, "Resource Not Found"));
                    // Deleting removes the resource and everything under its key; for a list
                    // member MailChimp's DELETE archives the contact instead.
                    foreach (var descendant in _items.Keys.Where(item => item == key || item.StartsWith(key + "/")).ToList())
                        _items.Remove(descendant);
                    return (204, null);
                case "POST" when isCollection:
                    var id = collectionName == "members" ? Hash((string)body?["email_address"] ?? string.Empty) : (string)body?["id"] ?? Guid.NewGuid().ToString("N")[..10];
                    if (_items.ContainsKey($"{key}/{id}"))
                        return (400, Error(400, "Member Exists", $"{id} already exists."));
                    return Save($"{key}/{id}", collectionName, id, null, body, fromApi);
                case "PUT" when !isCollection:
                    return Save(key, collectionName, segments[^1], existing, body, fromApi);
                case "PATCH" when !isCollection:
                    return existing == null ? (404, Error(404, "Resource Not Found")) : Save(key, collectionName, segments[^1], existing, body, fromApi);
                default:
                    return (405, Error(405, "Method Not Allowed"));
            }
        }
    }

    private (int, JToken) Save(string key, string collectionName, string id, JObject existing, JObject body, bool fromApi)
    {
        body ??= [];
        var missing = existing == null ? _required.GetValueOrDefault(collectionName, []).Where(field => body[field] == null).ToList() : [];
        if (missing.Count > 0)
            return (400, Error(400, "Invalid Resource", $"Missing fields: {string.Join(", ", missing)}"));

        var store = key.StartsWith("ecommerce/stores/") ? string.Join('/', key.Split('/')[..3]) : null;
        if (collectionName == "stores" && body["list_id"] != null && !_items.ContainsKey($"lists/{body["list_id"]}"))
            return (400, Error(400, "Invalid Resource", $"The list {body["list_id"]} does not exist."));
        if (collectionName is "orders" or "carts")
        {
            var unknown = body["lines"]?.Select(line => (string)line["product_id"]).FirstOrDefault(product => !_items.ContainsKey($"{store}/products/{product}"));
            if (unknown != null)
                return (400, Error(400, "Invalid Resource", $"The product {unknown} does not exist."));
            var customer = (JObject)body["customer"];
            if (customer != null && !_items.ContainsKey($"{store}/customers/{customer["id"]}"))
                _items[$"{store}/customers/{customer["id"]}"] = new JObject(customer.Properties()) { ["opt_in_status"] = customer["opt_in_status"] ?? false };
        }

        var item = (JObject)existing?.DeepClone() ?? new JObject { ["id"] = id };
        item.Merge(body);
        if (collectionName == "members")
        {
            var email = (string)item["email_address"];
            // A new member with neither status_if_new nor status is saved as subscribed in this
            // stub, whereas MailChimp requires status when posting a member and status_if_new when
            // putting one.
            item["status"] = existing == null ? (string)body["status_if_new"] ?? (string)body["status"] ?? "subscribed" : (string)body["status"] ?? (string)existing["status"];
            if (existing == null && Hash(email) != id)
                return (400, Error(400, "Invalid Resource", "The e-mail address does not match the subscriber hash."));

            var listId = key.Split('/')[1];
            if (existing != null && !string.Equals(email, (string)existing["email_address"], StringComparison.OrdinalIgnoreCase))
            {
                //a new address moves the member to its new hash
                _items.Remove(key);
                key = $"lists/{listId}/members/{Hash(email)}";
                item["id"] = Hash(email);
                NotifyListWebhooks(listId, "upemail", fromApi, new() { ["new_id"] = Hash(email), ["new_email"] = email, ["old_email"] = (string)existing["email_address"] });
            }

            var status = (string)item["status"];
            if ((string)existing?["status"] != status && status is "subscribed" or "unsubscribed" or "cleaned")
                NotifyListWebhooks(listId, status == "subscribed" ? "subscribe" : status == "unsubscribed" ? "unsubscribe" : "cleaned", fromApi,
                    new() { ["id"] = (string)item["id"], ["email"] = email, ["reason"] = status == "cleaned" ? "hard" : null });
        }

        _items[key] = item;
        return (200, item);
    }

    /// <summary>Queues the batch: after a moment it runs the operations, keeps their results and posts to the batch webhooks</summary>
    private JObject StartBatch(JObject body, string baseUrl)
    {
        var id = Guid.NewGuid().ToString("N")[..10];
        var operations = (JArray)body?["operations"] ?? [];
        var batch = new JObject { ["id"] = id, ["status"] = "pending", ["total_operations"] = operations.Count, ["finished_operations"] = 0, ["errored_operations"] = 0 };
        _items[$"batches/{id}"] = batch;
        //batches run one after another, in the order they came
        _batchQueue = _batchQueue.ContinueWith(async _ =>
        {
            await Task.Delay(TimeSpan.FromSeconds(configuration.GetValue("BatchDelaySeconds", 1.0)));
            var results = new JArray();
            foreach (var operation in operations)
            {
                var operationBody = (string)operation["body"];
                var (status, response) = Execute((string)operation["method"], (string)operation["path"],
                    string.IsNullOrEmpty(operationBody) ? null : JObject.Parse(operationBody), baseUrl, true);
                results.Add(new JObject { ["status_code"] = status, ["operation_id"] = operation["operation_id"], ["response"] = response?.ToString(Formatting.None) ?? string.Empty });
            }

            var archive = new MemoryStream();
            await using (var gzip = new GZipStream(archive, CompressionLevel.Fastest, true))
            await using (var tar = new TarWriter(gzip))
            {
                var entry = new PaxTarEntry(TarEntryType.RegularFile, $"{id}.json") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(results.ToString())) };
                await tar.WriteEntryAsync(entry);
            }

            lock (_items)
            {
                _batchResults[$"batches/{id}/response"] = archive.ToArray();
                batch["status"] = "finished";
                batch["errored_operations"] = results.Count(result => (int)result["status_code"] >= 400);
                batch["finished_operations"] = results.Count;
                // The results archive is served only behind this stub's Basic auth check, whereas
                // MailChimp's response_body_url is a download outside the API that needs no key.
                batch["response_body_url"] = $"{baseUrl}batches/{id}/response";
                foreach (var webhook in Children("batch-webhooks"))
                    PostForm((string)webhook["url"], new()
                    {
                        ["type"] = "batch_operation_completed",
                        ["data[id]"] = id,
                        ["data[status]"] = "finished",
                        ["data[total_operations]"] = operations.Count.ToString(),
                        ["data[finished_operations]"] = batch["finished_operations"].ToString(),
                        ["data[errored_operations]"] = batch["errored_operations"].ToString(),
                        ["data[response_body_url]"] = (string)batch["response_body_url"]
                    });
            }
        }).Unwrap();
        return batch;
    }
}
