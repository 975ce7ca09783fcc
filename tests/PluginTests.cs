/*
 * Runs install, uninstall and update as the host does, each test on a fresh Shop, and checks what
 * they leave in the SQLite database and the plugins file. An update is simulated by rolling the
 * stored version markers back and restarting the host over the same data. The settings migration
 * is tested by passing old MailChimpSettings values as host arguments.
 */
using System.Xml.Linq;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;

namespace Tests;

/// <summary>Install, uninstall, update and the settings migration, as the host runs them</summary>
public class PluginTests
{
    private const string Table = "ZENDATRA_MailChimpSynchronizationRecord";

    /// <summary>
    /// Counts every resource whose name contains Misc.MailChimp. The tests compare it with the XML,
    /// with zero, or with the fresh-install count.
    /// </summary>
    private static int ResourceCount(Shop shop) =>
        shop.Rows<LocaleStringResource>().Count(resource => resource.ResourceName.Contains("Misc.MailChimp"));

    [Fact]
    public async Task InstallAddsResourcesSettingsTableAndDisabledTask()
    {
        await using var shop = await Shop.StartAsync();

        var xml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "MelveVoMailChimp/Localisation/resources.en-US.xml"));
        // The shipped English file gives one row per LocaleResource element, so a key added there
        // needs no change here.
        Assert.Equal(xml.Root.Elements("LocaleResource").Count(), ResourceCount(shop));
        Assert.Equal(Guid.Empty.ToString(), shop.Setting("MailChimpConnectorSettings.ListId"));
        Assert.Equal("store-{StoreId}", shop.Setting("MailChimpConnectorSettings.StoreIdMask"));
        Assert.Equal("500", shop.Setting("MailChimpConnectorSettings.BatchOperationNumber"));
        Assert.Equal("101", shop.Setting("MailChimpConnectorSettings.Version"));
        Assert.Equal(32, shop.Setting("MailChimpConnectorSettings.WebhookKey").Length);
        Assert.Equal(
            ["IX_ZENDATRA_MCSynchronizationRecord_EntityId:EntityId,EntityTypeId", "IX_ZENDATRA_MCSynchronizationRecord_Type:EntityTypeId,OperationTypeId"],
            shop.Sql<string>($"SELECT il.name || ':' || (SELECT group_concat(name) FROM pragma_index_info(il.name)) FROM pragma_index_list('{Table}') il WHERE il.origin = 'c' ORDER BY il.name"));
        var task = Assert.Single(shop.Rows<ScheduleTask>());
        // Twelve hours is 12 * 60 * 60 = 43,200 seconds, and a fresh install leaves the task
        // disabled.
        Assert.Equal((Shop.TaskType, false, 12 * 60 * 60), (task.Type, task.Enabled, task.Seconds));
    }

    [Fact]
    public async Task UninstallRemovesWebhooksTaskSettingsResourcesAndTable()
    {
        await using var shop = await Shop.StartAsync();
        // Configuring first registers a list webhook, so the uninstall below has one to remove.
        var listId = await shop.ConfigureAsync();
        Assert.Single((await shop.ApiAsync(HttpMethod.Get, $"lists/{listId}/webhooks"))["webhooks"]);

        (await shop.Client.PostAsync("host/uninstall", null)).EnsureSuccessStatusCode();

        Assert.Empty((await shop.ApiAsync(HttpMethod.Get, $"lists/{listId}/webhooks"))["webhooks"]);
        Assert.Empty((await shop.ApiAsync(HttpMethod.Get, "batch-webhooks"))["webhooks"]);
        Assert.Empty(shop.Rows<ScheduleTask>());
        Assert.Null(shop.Setting("MailChimpConnectorSettings.ApiKey"));
        Assert.Equal(0, ResourceCount(shop));
        Assert.Empty(shop.Sql<string>($"SELECT name FROM sqlite_master WHERE name = '{Table}'"));
    }

    [Fact]
    public async Task UpdateFromAnOlderVersionSetsVersionWebhookKeyAndMissingResources()
    {
        await using var shop = await Shop.StartAsync();
        var count = ResourceCount(shop);
        // Removing the webhook key and one resource, setting version 100 and writing 1.00 to the
        // plugins file make the data look like an older install, which the restart must bring to
        // 101 and 1.01.
        shop.Sql<int>("DELETE FROM Setting WHERE Name = 'MailChimpConnectorSettings.WebhookKey'");
        shop.Sql<int>("DELETE FROM LocaleStringResource WHERE ResourceName = 'Plugins.Misc.MailChimp.Synchronization.Started'");
        await shop.SetSettingAsync("MailChimpConnectorSettings.Version", "100");
        File.WriteAllText(shop.PluginsFile, """{"MelveVo.MailChimp":"1.00"}""");

        await shop.StartHostAsync();

        Assert.Equal("101", shop.Setting("MailChimpConnectorSettings.Version"));
        Assert.Equal(32, shop.Setting("MailChimpConnectorSettings.WebhookKey").Length);
        Assert.Equal(count, ResourceCount(shop));
        Assert.Contains("\"1.01\"", File.ReadAllText(shop.PluginsFile));
    }

    [Fact]
    public async Task InstallMigratesOldSettingsWithoutOverwritingNewOnes()
    {
        // The old ApiKey has no new counterpart and must be copied. BatchOperationNumber already
        // exists under the new name, so 50 stays rather than 70. Both old names are removed.
        await using var shop = await Shop.StartAsync(
            "--Settings:MailChimpSettings.ApiKey=old-key",
            "--Settings:MailChimpSettings.BatchOperationNumber=70",
            "--Settings:MailChimpConnectorSettings.BatchOperationNumber=50");

        Assert.Equal("old-key", shop.Setting("MailChimpConnectorSettings.ApiKey"));
        Assert.Equal("50", shop.Setting("MailChimpConnectorSettings.BatchOperationNumber"));
        Assert.Null(shop.Setting("MailChimpSettings.ApiKey"));
        Assert.Null(shop.Setting("MailChimpSettings.BatchOperationNumber"));

        //with the other team's plug-in installed, its credentials stay
        (await shop.Client.PostAsync("host/uninstall", null)).EnsureSuccessStatusCode();
        // With the other plug-in listed as installed, the old ApiKey is copied but left in place,
        // while the old BatchOperationNumber is still removed.
        File.WriteAllText(shop.PluginsFile, """{"NopTeam.Misc.MailChimp":"4.70"}""");
        await shop.StartHostAsync("--Settings:MailChimpSettings.ApiKey=old-key", "--Settings:MailChimpSettings.BatchOperationNumber=70");

        Assert.Equal("old-key", shop.Setting("MailChimpConnectorSettings.ApiKey"));
        Assert.Equal("old-key", shop.Setting("MailChimpSettings.ApiKey"));
        Assert.Null(shop.Setting("MailChimpSettings.BatchOperationNumber"));
    }
}
