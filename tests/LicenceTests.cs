namespace Tests;

/// <summary>The trial licence: its state on the page and in the system warnings, its end, and the licence stand-in's refusal</summary>
public class LicenceTests
{
    [Fact]
    public async Task TrialEndIsShownInTheSystemWarnings()
    {
        await using var shop = await Shop.StartAsync();

        var warnings = await shop.Client.GetStringAsync("host/warnings");

        Assert.Contains($"MelveVo.MailChimp. Trial period until {DateTime.UtcNow.AddDays(14):yyyy-MM-dd}", warnings);
    }

    [Fact]
    public async Task EndedTrialStopsTheScheduledTaskWithItsMessage()
    {
        await using var shop = await Shop.StartAsync();
        // Fifteen days back puts the fourteen-day trial's end one day before now, so the task run
        // below finds the trial expired.
        var start = DateTime.UtcNow.AddDays(-15);
        await shop.SetSettingAsync("MelveVoMailChimp.TrialStartUtc", start.ToString("yyyy-MM-dd HH:mm:ss"));

        var run = await shop.Client.PostAsync($"host/tasks/run?type={Shop.TaskType}", null);

        var message = $"The trial period ended on {start.AddDays(14):yyyy-MM-dd}";
        Assert.Equal(500, (int)run.StatusCode);
        Assert.Contains(message, await run.Content.ReadAsStringAsync());
        Assert.Contains(message, await shop.Client.GetStringAsync("host/warnings"));
        Assert.Contains("<span id=\"licence-status\">TrialExpired</span>", await shop.Client.GetStringAsync("Admin/MailChimpSettings/Configure"));
    }

    [Fact]
    public async Task ExtendTrialShowsTheLicenceServersRefusal()
    {
        await using var shop = await Shop.StartAsync();

        var page = await shop.Client.GetStringAsync("Admin/MailChimpSettings/ExtendTrial");

        Assert.Contains("Licence server: Refused: this licence server stand-in grants nothing (extend-trial", page);
    }
}
