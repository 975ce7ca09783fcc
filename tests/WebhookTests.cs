using System.Net;
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Messages;

namespace Tests;

/// <summary>The list webhook: member changes made at the MailChimp API stand-in reach the shop's subscriptions</summary>
public class WebhookTests
{
    /// <summary>
    /// Member paths use the lowercase hex MD5 of the address, as the MailChimp API does.
    /// </summary>
    private static string Hash(string email) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(email)));

    [Fact]
    public async Task ListWebhookAppliesMemberChangesToSubscriptions()
    {
        await using var shop = await Shop.StartAsync();
        (await shop.Client.PostAsync("host/seed", null)).EnsureSuccessStatusCode();
        var listId = await shop.ConfigureAsync();
        var members = $"lists/{listId}/members/";
        // Null means no subscription row with that address exists.
        bool? Active(string email) => shop.Rows<NewsLetterSubscription>().SingleOrDefault(subscription => subscription.Email == email)?.Active;

        await shop.ApiAsync(HttpMethod.Put, members + Hash("jane@example.com"), new { email_address = "jane@example.com", status = "subscribed" });
        await shop.ApiAsync(HttpMethod.Patch, members + Hash("jane@example.com"), new { status = "unsubscribed" });
        await Shop.WaitForAsync(() => Task.FromResult(Active("jane@example.com") == false));

        await shop.ApiAsync(HttpMethod.Put, members + Hash("new@example.com"), new { email_address = "new@example.com", status = "subscribed" });
        await Shop.WaitForAsync(() => Task.FromResult(Active("new@example.com") == true));

        // An address change must move the subscription: the new address becomes active and the old
        // row disappears.
        await shop.ApiAsync(HttpMethod.Patch, members + Hash("new@example.com"), new { email_address = "renamed@example.com" });
        await Shop.WaitForAsync(() => Task.FromResult(Active("renamed@example.com") == true && Active("new@example.com") == null));

        // A 'cleaned' status must deactivate the subscription, as unsubscribing does.
        await shop.ApiAsync(HttpMethod.Patch, members + Hash("renamed@example.com"), new { status = "cleaned" });
        await Shop.WaitForAsync(() => Task.FromResult(Active("renamed@example.com") == false));
    }

    [Fact]
    public async Task ListWebhookRefusesAWrongKeyAndAnswersTheCheck()
    {
        await using var shop = await Shop.StartAsync();
        var path = "Plugins/MelveVoMailChimp/Webhook/";
        var key = shop.Setting("MailChimpConnectorSettings.WebhookKey");

        // A wrong key in the path gets 400 even with a well-formed subscribe form.
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Client.PostAsync(path + "wrong", new FormUrlEncodedContent(new Dictionary<string, string> { ["type"] = "subscribe" }))).StatusCode);
        // A GET with the right key answers 200, which is the check MailChimp makes when a webhook
        // is registered.
        Assert.Equal(HttpStatusCode.OK, (await shop.Client.GetAsync(path + key)).StatusCode);
    }
}
