/*
 * Holds the plugin's fixed routes, paths, cache keys, task names and default values that the
 * controller and MailChimpManager read instead of repeating literals.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.MailChimp;

/// <summary>
/// Represents plugin constants
/// </summary>
public static class MailChimpDefaults
{
    public static string ConfigurationRoute => "Admin/MailChimpSettings/Configure";

    public static string BatchWebhookRoute => "Plugin.Misc.MelveVoMailChimp.BatchWebhook";

    public static string BatchWebhookPath => "Plugins/MelveVoMailChimp/BatchWebhook";

    public static string WebhookRoute => "Plugin.Misc.MelveVoMailChimp.Webhook";

    /// <summary>
    /// GetWebhookUrlAsync replaces {webhookKey} with the current key, and FullWebhookHandler
    /// answers BadRequest when the key in the URL is empty or differs from the saved one.
    /// </summary>
    public static string WebhookPath => "Plugins/MelveVoMailChimp/Webhook/{webhookKey}";

    public static CacheKey OperationNumberCacheKey => new("Plugins.MelveVoMailChimp.OperationNumber");

    public static CacheKey SynchronizationBatchesCacheKey => new("Plugins.MelveVoMailChimp.SynchronizationBatches");

    public static CacheKey SynchronizationBatchIdsCacheKey => new("Plugins.MelveVoMailChimp.SynchronizationBatchIds");

    public static string SynchronizationTask => "MelveVo.Plugin.Misc.MailChimp.Services.SynchronizationTask";

    public static string SynchronizationTaskName => "Synchronization (MailChimp plugin)";

    /// <summary>
    /// Gets the default synchronization period in hours
    /// </summary>
    public static int DefaultSynchronizationPeriod => 12;

    /// <summary>
    /// AddEcommerceOperationsAsync replaces {StoreId} with the store's id, so store 2 becomes
    /// "store-2".
    /// </summary>
    public static string DefaultStoreIdMask => "store-{StoreId}";

    /// <summary>
    /// Batch size default; SynchronizeAsync splits operations into chunks of the configured number.
    /// </summary>
    public static int DefaultBatchOperationNumber => 500;

    public static string HttpClientName => "MelveVo.MailChimp";
}
