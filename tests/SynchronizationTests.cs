using MelveVo.Plugin.Misc.MailChimp.Domain;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>The settings page, manual and scheduled synchronisation and the batch webhook, against the MailChimp API stand-in</summary>
public class SynchronizationTests
{
    private static async Task<Shop> SeededShopAsync()
    {
        var shop = await Shop.StartAsync();
        (await shop.Client.PostAsync("host/seed", null)).EnsureSuccessStatusCode();
        return shop;
    }

    private static async Task SynchronizeAsync(Shop shop)
    {
        // The 'synchronization' key selects the synchronize action, which answers with the started
        // message.
        Assert.Contains("Synchronization started", await shop.PostAsync("Admin/MailChimpSettings/Configure", new() { ["synchronization"] = "" }));
        await Shop.WaitForAsync(async () => await shop.Client.GetStringAsync("Admin/MailChimpSettings/IsSynchronizationComplete") == "true");
        await Shop.WaitForAsync(() => Task.FromResult(!shop.Rows<MailChimpSynchronizationRecord>().Any(record => record.EntityTypeId == (int)EntityType.Batch)));
    }

    private static async Task<JToken> MembersAsync(Shop shop, string listId) =>
        (await shop.ApiAsync(HttpMethod.Get, $"lists/{listId}/members"))["members"];

    [Fact]
    public async Task SaveRegistersWebhooksAndThePageShowsAccountListsAndLicence()
    {
        await using var shop = await Shop.StartAsync();
        // A two-hour period with auto synchronization on enables the task at 7,200 seconds.
        var listId = await shop.ConfigureAsync(("PassEcommerceData", "true"), ("AutoSynchronization", "true"), ("SynchronizationPeriod", "2"));

        Assert.Equal(listId, shop.Setting("MailChimpConnectorSettings.ListId"));
        Assert.Equal("True", shop.Setting("MailChimpConnectorSettings.PassEcommerceData"));
        var task = Assert.Single(shop.Rows<Nop.Core.Domain.ScheduleTasks.ScheduleTask>());
        Assert.Equal((true, 2 * 60 * 60), (task.Enabled, task.Seconds));
        // The list webhook URL ends in the generated key, the same key the webhook tests send.
        var webhookUrl = $"{shop.Host.Urls.First()}/Plugins/MelveVoMailChimp/Webhook/{shop.Setting("MailChimpConnectorSettings.WebhookKey")}";
        Assert.Equal(webhookUrl, (string)(await shop.ApiAsync(HttpMethod.Get, $"lists/{listId}/webhooks"))["webhooks"].Single()["url"]);
        Assert.Equal($"{shop.Host.Urls.First()}/Plugins/MelveVoMailChimp/BatchWebhook", (string)(await shop.ApiAsync(HttpMethod.Get, "batch-webhooks"))["webhooks"].Single()["url"]);

        var page = await shop.Client.GetStringAsync("Admin/MailChimpSettings/Configure");
        Assert.Contains("Stand-in account", page);
        Assert.Contains($"<option selected=\"selected\" value=\"{listId}\">Newsletter</option>", page);
        Assert.Contains($"<span id=\"webhook-url\">{webhookUrl}</span>", page);
        Assert.Contains($"<span id=\"licence-status\">Trial</span>, trial period until <span id=\"trial-end\">{DateTime.UtcNow.AddDays(14):yyyy-MM-dd}</span>", page);
    }

    [Fact]
    public async Task ManualSynchronizationSendsSubscribersAndEcommerceData()
    {
        await using var shop = await SeededShopAsync();
        var listId = await shop.ConfigureAsync(("PassEcommerceData", "true"));

        await SynchronizeAsync(shop);

        var members = (await MembersAsync(shop, listId)).ToDictionary(member => (string)member["email_address"]);
        Assert.Equal(("subscribed", "Jane", "Doe"), ((string)members["jane@example.com"]["status"], (string)members["jane@example.com"]["merge_fields"]["FNAME"], (string)members["jane@example.com"]["merge_fields"]["LNAME"]));
        // Joe is sent as unsubscribed rather than left out, unlike in the PassOnlySubscribed test
        // below.
        Assert.Equal("unsubscribed", (string)members["joe@example.com"]["status"]);
        // store-1 follows the default StoreIdMask store-{StoreId} for store 1.
        const string store = "ecommerce/stores/store-1";
        Assert.Equal(listId, (string)(await shop.ApiAsync(HttpMethod.Get, store))["list_id"]);
        Assert.Equal("jane@example.com", (string)(await shop.ApiAsync(HttpMethod.Get, $"{store}/customers"))["customers"].Single()["email_address"]);
        var product = (await shop.ApiAsync(HttpMethod.Get, $"{store}/products"))["products"].Single();
        Assert.Equal(["MUG", "MUG-RED"], product["variants"].Select(variant => (string)variant["sku"]).Order());
        Assert.Equal(20m, (decimal)(await shop.ApiAsync(HttpMethod.Get, $"{store}/orders"))["orders"].Single()["order_total"]);
        Assert.Single((await shop.ApiAsync(HttpMethod.Get, $"{store}/carts"))["carts"]);
    }

    [Fact]
    public async Task OnlySubscribedAddressesPassWhenAsked()
    {
        await using var shop = await SeededShopAsync();
        var listId = await shop.ConfigureAsync(("PassOnlySubscribed", "true"));

        await SynchronizeAsync(shop);

        Assert.Equal("jane@example.com", (string)(await MembersAsync(shop, listId)).Single()["email_address"]);
        Assert.Equal(404, (int)(await shop.ApiAsync(HttpMethod.Get, "ecommerce/stores/store-1"))["status"]);
    }

    [Fact]
    public async Task ScheduledTaskSendsThePendingRecords()
    {
        await using var shop = await SeededShopAsync();
        var listId = await shop.ConfigureAsync(("PassEcommerceData", "true"));
        // Saving with ecommerce data queues a Store record, which the task run must send and
        // remove.
        Assert.Contains(shop.Rows<MailChimpSynchronizationRecord>(), record => record.EntityTypeId == (int)EntityType.Store);

        (await shop.Client.PostAsync($"host/tasks/run?type={Shop.TaskType}", null)).EnsureSuccessStatusCode();

        await Shop.WaitForAsync(async () => (string)(await shop.ApiAsync(HttpMethod.Get, "ecommerce/stores/store-1"))["list_id"] == listId);
        Assert.DoesNotContain(shop.Rows<MailChimpSynchronizationRecord>(), record => record.EntityTypeId == (int)EntityType.Store);
    }

    [Fact]
    public async Task BatchWebhookLogsFailedOperationsAndForgetsTheBatch()
    {
        await using var shop = await SeededShopAsync();
        var listId = await shop.ConfigureAsync();
        // Cleared first, so only this run's entries are checked.
        await shop.Client.GetAsync("Admin/MailChimpSettings/ClearLogFile");
        await shop.ApiAsync(HttpMethod.Delete, $"lists/{listId}");

        await SynchronizeAsync(shop);

        var log = await shop.Client.GetStringAsync("Admin/MailChimpSettings/GetLogFile");
        Assert.Contains("failed with 404", log);
        await shop.Client.GetAsync("Admin/MailChimpSettings/ClearLogFile");
        Assert.DoesNotContain("failed with 404", await shop.Client.GetStringAsync("Admin/MailChimpSettings/GetLogFile"));
    }
}
