using MelveVo.Plugin.Misc.MailChimp.Logger;
using MelveVo.Plugin.Misc.MailChimp.Services;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System;
using System.Threading.Tasks;
using Nop.Core;

namespace MelveVo.Plugin.Misc.MailChimp;

/// <summary>
/// Represents the MailChimp plugin implementation
/// </summary>
public class MailChimpPlugin : BasePlugin, IMiscPlugin
{
    #region Fields

    private readonly ILogger _logger;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly MailChimpManager _mailChimpManager;
    private readonly MailChimpConnectorSettings _mailChimpSettings;

    #endregion

    #region Ctor

    public MailChimpPlugin(ILogger logger,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IWebHelper webHelper,
        MailChimpManager mailChimpManager,
        MailChimpConnectorSettings mailChimpSettings)
    {
        _logger = logger;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _webHelper = webHelper;
        _mailChimpManager = mailChimpManager;
        _mailChimpSettings = mailChimpSettings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}{MailChimpDefaults.ConfigurationRoute}";
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        //locales
        await InstallLocaleResources.InstallAsync();

        //settings
        await SettingsMigrator.MigrateAsync(_settingService, EngineContext.Current.Resolve<IPluginService>(), true);

        //set default values
        var settings = await _settingService.LoadSettingAsync<MailChimpConnectorSettings>();
        if (string.IsNullOrEmpty(settings.ListId))
            settings.ListId = Guid.Empty.ToString();
        if (string.IsNullOrEmpty(settings.StoreIdMask))
            settings.StoreIdMask = MailChimpDefaults.DefaultStoreIdMask;
        if (settings.BatchOperationNumber <= 0)
            settings.BatchOperationNumber = MailChimpDefaults.DefaultBatchOperationNumber;
        if (string.IsNullOrEmpty(settings.WebhookKey))
            settings.WebhookKey = Guid.NewGuid().ToString("N");
        settings.SerialNumber ??= string.Empty;
        settings.Version = PluginLog.ReleaseVersion;

        await _settingService.SaveSettingAsync(settings);

        //schedule task
        if (await _scheduleTaskService.GetTaskByTypeAsync(MailChimpDefaults.SynchronizationTask) == null)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Type = MailChimpDefaults.SynchronizationTask,
                Name = MailChimpDefaults.SynchronizationTaskName,
                Seconds = MailChimpDefaults.DefaultSynchronizationPeriod * 60 * 60, //hours
                Enabled = false
            });
        }

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        if (!string.IsNullOrEmpty(_mailChimpSettings.ApiKey))
        {
            try
            {
                //remove all batch webhooks
                await _mailChimpManager.DeleteBatchWebhookAsync();

                //remove all webhooks
                await _mailChimpManager.DeleteWebhooksAsync();
            }
            catch (Exception exception)
            {
                await _logger.WarningAsync($"{PluginLog.SystemName}. Cannot remove catalog webhook. {exception.Message}", exception);
            }
        }

        //schedule task
        var task = await _scheduleTaskService.GetTaskByTypeAsync(MailChimpDefaults.SynchronizationTask);
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        //settings
        await _settingService.DeleteSettingAsync<MailChimpConnectorSettings>();

        // locales
        await InstallLocaleResources.UnInstallAsync("Misc.MailChimp");

        await base.UninstallAsync();
    }

    /// <summary>
    /// Update the plugin
    /// </summary>
    /// <param name="currentVersion">Current plugin version</param>
    /// <param name="targetVersion">Target plugin version</param>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await SettingsMigrator.MigrateAsync(_settingService, EngineContext.Current.Resolve<IPluginService>(), false);
        var settings = await _settingService.LoadSettingAsync<MailChimpConnectorSettings>();

        if (settings.Version < PluginLog.ReleaseVersion)
        {
            settings.Version = PluginLog.ReleaseVersion;
            if (string.IsNullOrEmpty(settings.WebhookKey))
                settings.WebhookKey = Guid.NewGuid().ToString("N");

            await _settingService.SaveSettingAsync(settings, setting => setting.Version);
            await _settingService.SaveSettingAsync(settings, setting => setting.WebhookKey);
            await _settingService.ClearCacheAsync();
        }

        // locales
        await InstallLocaleResources.UpdateAsync();
    }

    #endregion
}
