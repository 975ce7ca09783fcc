using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.MailChimp;

/// <summary>
/// Represents MailChimp connector settings
/// </summary>
public class MailChimpConnectorSettings : ISettings
{
    /// <summary>
    /// Gets or sets API key
    /// </summary>
    public string ApiKey { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to pass ecommerce data to MailChimp
    /// </summary>
    public bool PassEcommerceData { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to export only subscribed customers to MailChimp
    /// </summary>
    public bool PassOnlySubscribed { get; set; }

    /// <summary>
    /// Gets or sets MailChimp's audience identifier
    /// </summary>
    public string ListId { get; set; }

    /// <summary>
    /// Gets or sets the store identifier mask
    /// </summary>
    /// <remarks>
    /// MaiChimp store identifier is required for integration with ecommerce system. Each nopCommerce store will be registered in MailChimp as source of ecommerce data.
    /// Valid tokens: 
    ///         {StoreGuid} with Guid format "b136222e-c54b-4f56-a9de-5b5bc8472960"
    ///         {StoreId} integer store Id 
    /// </remarks>
    public string StoreIdMask { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of entities submitted in one batch operation to MailChimp
    /// </summary>
    public int BatchOperationNumber { get; set; }

    /// <summary>
    /// Gets or sets the key to interact with the mailchimp webhook
    /// </summary>
    /// <remarks>
    /// A shared secret key variable for a webhook is sent with all POST requests from the webhook to a client application. This allows to verify the authenticity of the sender and prevents data injection not triggered by an audience action.
    /// </remarks>
    public string WebhookKey { get; set; }

    /// <summary>
    /// Gets or sets the plugin version
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show debugging information
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the serial number of the plugin
    /// </summary>
    public string? SerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the base address of MailChimp API; empty to use the address of the API key's data centre
    /// </summary>
    public string ApiUrl { get; set; }

    /// <summary>
    /// Gets or sets the address of the licence server
    /// </summary>
    public string LicenceServerUrl { get; set; }
}
