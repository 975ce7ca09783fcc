using MelveVo.Plugin.Misc.MailChimp.Logger;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.MailChimp.Services
{
    public class SynchronizationTask : IScheduleTask
    {
        private readonly IPluginService _pluginService;
        private readonly ISettingService _settingService;
        private readonly MailChimpManager _mailChimpManager;
        private readonly MailChimpConnectorSettings _mailChimpSettings;
        private readonly TestDataPlugin _testData;
        private readonly ZENDATRALogger _zendatraLogger;

        public SynchronizationTask(IPluginService pluginService,
            ISettingService settingService,
            MailChimpManager mailChimpManager,
            MailChimpConnectorSettings mailChimpSettings,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger)
        {
            _pluginService = pluginService;
            _settingService = settingService;
            _mailChimpManager = mailChimpManager;
            _mailChimpSettings = mailChimpSettings;

            _testData = testDataPlugin;
            _zendatraLogger = zendatraLogger;
        }

        public async Task ExecuteAsync()
        {
            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>
                (PluginLog.SystemName, LoadPluginsMode.InstalledOnly);
            if (pluginDescriptor == null)
                return;

            if (await SettingsMigrator.MigrateAsync(_settingService, _pluginService))
                //migration in progress
                return;

            LicenseStatus licenseStatus = await _testData.GetLicenseStatusAsync();

            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
            {
                //throw error message
                throw new NopException(await _testData.GetMessageAboutLicenceAsync());
            }

            //synchronize
            var result = await _mailChimpManager.SynchronizeAsync();
            //log
            if (_mailChimpSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"Plugin ZENDATRA MailChimp schedule task. Synchronization result: Success = {result.Success}, Operations = {result.OperationCount}, Batches = {result.BatchIds.Count}, error: {result.Error}");

            if (!result.Success)
                throw new NopException(result.Error ?? "Schedule task: MailChimp plugin not defined synchronization error");
        }
    }
}
