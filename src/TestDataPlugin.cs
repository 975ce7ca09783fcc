/*
 * Works out the plug-in's licence state from a trial start time kept as a shop setting and from
 * the licence server's latest answer, and turns that state into a message for the admin.
 * GetLicenseStatusAsync stores the current UTC time as the trial start when none is stored yet,
 * keeps the end 14 days later in an instance field, and lets any server status win over the trial
 * dates. Both server calls go through AskLicenceServerAsync. On success it sets that server status
 * in a static field, which every instance in the process shares.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.MailChimp.Logger;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.MailChimp;

/// <summary>
/// Represents the plugin licence: a trial that starts on first use, and the licence server's answers
/// </summary>
public class TestDataPlugin
{
    #region Fields

    private const int TrialPeriodDays = 14;
    private const string TrialStartKey = "MelveVoMailChimp.TrialStartUtc";

    //the licence server's last answer about this shop
    private static LicenseStatus? _serverStatus;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly MailChimpConnectorSettings _mailChimpSettings;
    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();
    /// <summary>
    /// Null until GetLicenseStatusAsync has run on this instance, so GetTrialPeriodEnd gives an
    /// empty string before that.
    /// </summary>
    private DateTime? _trialPeriodEnd;

    #endregion

    #region Ctor

    public TestDataPlugin(IHttpClientFactory httpClientFactory,
        ISettingService settingService,
        IWebHelper webHelper,
        MailChimpConnectorSettings mailChimpSettings)
    {
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _webHelper = webHelper;
        _mailChimpSettings = mailChimpSettings;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Returns true only when the HTTP status is a success and the JSON body's success flag is
    /// true; every other outcome, exceptions included, returns false and leaves exactly one entry
    /// in the errors list.
    /// </summary>
    private async Task<bool> AskLicenceServerAsync(string action)
    {
        // Errors describe only the latest call, while the debug log keeps growing across every
        // call.
        _errors.Clear();
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["plugin"] = PluginLog.SystemName,
                ["version"] = PluginLog.ReleaseVersion.ToString(),
                ["storeUrl"] = await GetStoreUrlAsync(),
                ["serialNumber"] = _mailChimpSettings.SerialNumber ?? string.Empty
            });
            // The action is resolved relative to the server URL, so a base ending in api/ gives
            // api/register, while a base ending in api without the slash has that last segment
            // replaced. A null URL becomes an empty string, which makes the Uri constructor throw
            // and lands in the catch branch.
            using var response = await _httpClientFactory.CreateClient(MailChimpDefaults.HttpClientName)
                .PostAsync(new Uri(new Uri(_mailChimpSettings.LicenceServerUrl ?? string.Empty), action), form);
            var content = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"Licence server, {action}: {(int)response.StatusCode} {content}");

            // A body that is not JSON throws here and is reported by the catch branch.
            var answer = JObject.Parse(content);
            if (response.IsSuccessStatusCode && answer.Value<bool>("success"))
            {
                // A missing or unknown status stores null, so the trial dates decide again; a
                // failed call leaves the previous server status untouched.
                _serverStatus = Enum.TryParse<LicenseStatus>(answer.Value<string>("status"), true, out var status) ? status : null;
                return true;
            }

            _errors.Add($"Licence server: {answer.Value<string>("message")}");
        }
        catch (Exception exception)
        {
            _debug.AppendLine($"Licence server, {action}: {exception}");
            _errors.Add($"Licence server cannot be reached: {exception.Message}");
        }

        return false;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Get the licence status; the trial starts on the first call
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var start = await _settingService.GetSettingByKeyAsync<DateTime?>(TrialStartKey);
        var now = DateTime.UtcNow;
        if (start == null)
        {
            start = now;
            await _settingService.SetSettingAsync(TrialStartKey, now);
        }

        _trialPeriodEnd = start.Value.AddDays(TrialPeriodDays);

        // The trial window is half-open: with a start 13 days ago the status is Trial, at exactly
        // 14 days it is TrialExpired, and a start later than now also counts as expired.
        return _serverStatus ?? (start <= now && now < _trialPeriodEnd ? LicenseStatus.Trial : LicenseStatus.TrialExpired);
    }

    /// <summary>
    /// Get the message about the licence: empty when licensed
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        // Every status but these three gives the empty string.
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.Trial => $"Trial period until {GetTrialPeriodEnd()}. Register the serial number to go on synchronizing after it ends.",
            LicenseStatus.TrialExpired => $"The trial period ended on {GetTrialPeriodEnd()}. Synchronization is stopped until the serial number is registered.",
            LicenseStatus.Expired => "The licence has expired. Synchronization is stopped until it is renewed.",
            _ => string.Empty
        };
    }

    public Task<string> GetStoreUrlAsync()
    {
        return Task.FromResult(_webHelper.GetStoreLocation());
    }

    /// <summary>
    /// Get the end of the trial period, known after the status was read
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        return _trialPeriodEnd?.ToString("yyyy-MM-dd") ?? string.Empty;
    }

    /// <summary>
    /// Register the shop and its serial number at the licence server
    /// </summary>
    public Task<bool> RefreshRegisterAsync()
    {
        return AskLicenceServerAsync("register");
    }

    /// <summary>
    /// Ask the licence server to extend the trial period
    /// </summary>
    public Task<bool> RenewTrialPeriodAsync()
    {
        return AskLicenceServerAsync("extend-trial");
    }

    public string GetDebug()
    {
        return _debug.ToString();
    }

    public bool HasErrors()
    {
        return _errors.Count > 0;
    }

    public IList<string> GetErrors()
    {
        return _errors;
    }

    #endregion
}
