using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.MailChimp.Domain;
using MelveVo.Plugin.Misc.MailChimp.Logger;
using MelveVo.Plugin.Misc.MailChimp.Models;
using MelveVo.Plugin.Misc.MailChimp.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;

namespace MelveVo.Plugin.Misc.MailChimp.Controllers
{
    /// <summary>
    /// Represents a controller to configure plugin
    /// </summary>
    public class MailChimpSettingsController : BaseAdminController
    {
        #region Fields

        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IPermissionService _permissionService;
        private readonly INopFileProvider _fileProvider;
        private readonly IPluginService _pluginService;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly ISynchronizationRecordService _synchronizationRecordService;
        private readonly MailChimpManager _mailChimpManager;
        private readonly TestDataPlugin _testDataPlugin;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly bool _showDebugInfo;

        #endregion

        #region Ctor

        public MailChimpSettingsController(ILocalizationService localizationService,
            INotificationService notificationService,
            IPermissionService permissionService,
            INopFileProvider fileProvider,
            IPluginService pluginService,
            IScheduleTaskService scheduleTaskService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IStoreContext storeContext,
            IStoreService storeService,
            ISynchronizationRecordService synchronizationRecordService,
            MailChimpManager mailChimpManager,
            MailChimpConnectorSettings mailChimpSettings,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger)
        {
            _localizationService = localizationService;
            _notificationService = notificationService;
            _permissionService = permissionService;
            _fileProvider = fileProvider;
            _pluginService = pluginService;
            _scheduleTaskService = scheduleTaskService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeContext = storeContext;
            _storeService = storeService;
            _synchronizationRecordService = synchronizationRecordService;
            _mailChimpManager = mailChimpManager;
            _zendatraLogger = zendatraLogger;
            _testDataPlugin = testDataPlugin;
            _showDebugInfo = mailChimpSettings.showDebugInfo;
        }

        #endregion

        #region Utilities

        private void ErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        private void WarningNotification(string message, bool encode = true)
        {
            _notificationService.WarningNotification(message, encode);
        }

        private static string GetViewPath(string viewName)
        {
            return $"{PluginLog.Folder}/Views/{viewName}.cshtml";
        }

        private async Task LogDebugAsync(string message)
        {
            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        private async Task CheckLicenceAsync()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
            {
                ErrorNotification(message);
            }
        }

        private static bool IsValidId(string entityId)
        {
            return !string.IsNullOrEmpty(entityId) && !entityId.Equals(Guid.Empty.ToString());
        }

        private async Task<string> GetSettingByStoreScopeAsync(int storeId)
        {
            return await _settingService.GetSettingByKeyAsync<string>($"{nameof(MailChimpConnectorSettings)}.{nameof(MailChimpConnectorSettings.ListId)}", null, storeId, true);
        }

        private async Task ClearSynchronizationCacheAsync()
        {
            await _staticCacheManager.RemoveAsync(MailChimpDefaults.OperationNumberCacheKey);
            await _staticCacheManager.RemoveAsync(MailChimpDefaults.SynchronizationBatchesCacheKey);
            await _staticCacheManager.RemoveAsync(MailChimpDefaults.SynchronizationBatchIdsCacheKey);
        }

        #endregion

        #region Methods

        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            //localization
            await InstallLocaleResources.UpdateAsync();

            var settingsMigrated = await SettingsMigrator.MigrateAsync(_settingService, _pluginService, false);

            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var mailChimpSettings = await _settingService.LoadSettingAsync<MailChimpConnectorSettings>(storeId);
            if (settingsMigrated)
                _mailChimpManager.UseApiKey(mailChimpSettings.ApiKey, mailChimpSettings.WebhookKey);

            var model = new ConfigureModel
            {
                ApiKey = mailChimpSettings.ApiKey,
                PassEcommerceData = mailChimpSettings.PassEcommerceData,
                PassOnlySubscribed = mailChimpSettings.PassOnlySubscribed,
                BatchOperationNumber = mailChimpSettings.BatchOperationNumber,
                ListId = mailChimpSettings.ListId,
                ListId_OverrideForStore = storeId > 0 && await _settingService.SettingExistsAsync(mailChimpSettings, settings => settings.ListId, storeId),
                ActiveStoreScopeConfiguration = storeId,
                showDebugInfo = mailChimpSettings.showDebugInfo,
                SerialNumber = mailChimpSettings.SerialNumber,
                SynchronizationStarted = await _staticCacheManager.GetAsync(MailChimpDefaults.OperationNumberCacheKey, () => 0) != 0
            };

            if (!string.IsNullOrEmpty(mailChimpSettings.ApiKey))
            {
                //get account's info
                model.AccountInfo = await _mailChimpManager.GetAccountInfoAsync();

                //get available lists
                model.AvailableLists = await _mailChimpManager.GetAvailableListsAsync() ?? new List<SelectListItem>();

                //get webhook info
                model.WebhookUrl = await _mailChimpManager.GetWebhookUrlAsync();
            }

            if (!model.AvailableLists.Any())
            {
                //user doesn't have any list yet
                model.AvailableLists.Add(new SelectListItem { Text = await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Field.SelectList.Empty"), Value = Guid.Empty.ToString() });

                model.ListId = Guid.Empty.ToString();
            }
            else
            {
                if (!IsValidId(model.ListId) || model.AvailableLists.All(item => item.Value != model.ListId))
                    model.ListId = model.AvailableLists.First().Value;
            }

            var task = await _scheduleTaskService.GetTaskByTypeAsync(MailChimpDefaults.SynchronizationTask);
            if (task != null)
            {
                model.SynchronizationPeriod = task.Seconds / 60 / 60;
                model.AutoSynchronization = task.Enabled;
            }
            else
                model.SynchronizationPeriod = MailChimpDefaults.DefaultSynchronizationPeriod;

            //license
            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

            await CheckLicenceAsync();

            return View(GetViewPath("Configure"), model);
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("save")]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            if (!ModelState.IsValid)
                return await Configure();

            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var mailChimpSettings = await _settingService
                .LoadSettingAsync<MailChimpConnectorSettings>(storeId);

            //fill entered settings into corresponding fields
            var apiKey = model.ApiKey?.Trim() ?? string.Empty;
            var listId = IsValidId(model.ListId) ? model.ListId : Guid.Empty.ToString();
            var listChanged = IsValidId(listId) && IsValidId(mailChimpSettings.ListId) && !listId.Equals(mailChimpSettings.ListId);

            //check whether a list has changed
            if (IsValidId(listId) && !listId.Equals(mailChimpSettings.ListId))
            {
                //list has changed, so mark the stores for update
                foreach (var id in storeId > 0 ? new[] { storeId } : (await _storeService.GetAllStoresAsync()).Select(store => store.Id))
                {
                    await _synchronizationRecordService.CreateOrUpdateRecordAsync(EntityType.Store, id, OperationType.Update, null, 0);
                }
            }

            if (listChanged)
            {
                var warningMessage = await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Notification.ListChanged.Warning");
                WarningNotification(warningMessage);
            }
            else if (model.PassEcommerceData && !mailChimpSettings.PassEcommerceData)
            {
                var warningMessage = await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Notification.PassEcommerceData.Warning");
                WarningNotification(warningMessage);
            }

            mailChimpSettings.ApiKey = apiKey;
            mailChimpSettings.PassEcommerceData = model.PassEcommerceData;
            mailChimpSettings.PassOnlySubscribed = model.PassOnlySubscribed;
            mailChimpSettings.BatchOperationNumber = model.BatchOperationNumber > 0 ? model.BatchOperationNumber : MailChimpDefaults.DefaultBatchOperationNumber;
            mailChimpSettings.ListId = listId;
            mailChimpSettings.showDebugInfo = model.showDebugInfo;
            mailChimpSettings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(mailChimpSettings.StoreIdMask))
                mailChimpSettings.StoreIdMask = MailChimpDefaults.DefaultStoreIdMask;

            if (string.IsNullOrEmpty(mailChimpSettings.WebhookKey))
                mailChimpSettings.WebhookKey = Guid.NewGuid().ToString("N");

            //save settings
            await _settingService.SaveSettingAsync(mailChimpSettings, settings => settings.ApiKey, 0, false);
            await _settingService.SaveSettingAsync(mailChimpSettings, settings => settings.PassEcommerceData, 0, false);
            await _settingService.SaveSettingAsync(mailChimpSettings, settings => settings.PassOnlySubscribed, 0, false);
            await _settingService.SaveSettingAsync(mailChimpSettings, settings => settings.BatchOperationNumber, 0, false);
            await _settingService.SaveSettingAsync(mailChimpSettings, settings => settings.StoreIdMask, 0, false);
            await _settingService.SaveSettingAsync(mailChimpSettings, settings => settings.WebhookKey, 0, false);
            await _settingService.SaveSettingAsync(mailChimpSettings, settings => settings.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(mailChimpSettings, settings => settings.SerialNumber, 0, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mailChimpSettings, settings => settings.ListId, model.ListId_OverrideForStore, storeId, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            if (!string.IsNullOrEmpty(apiKey))
            {
                //configure MailChimp API
                _mailChimpManager.UseApiKey(apiKey, mailChimpSettings.WebhookKey);

                if (!await _mailChimpManager.PrepareWebhookAsync(IsValidId(listId) ? listId : string.Empty) && IsValidId(listId))
                {
                    var warningMessage = await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Notification.WebhookFailed.Warning");
                    WarningNotification(warningMessage);
                }
            }

            var task = await _scheduleTaskService.GetTaskByTypeAsync(MailChimpDefaults.SynchronizationTask);
            if (task == null)
            {
                task = new ScheduleTask
                {
                    Type = MailChimpDefaults.SynchronizationTask,
                    Name = MailChimpDefaults.SynchronizationTaskName,
                    Seconds = MailChimpDefaults.DefaultSynchronizationPeriod * 60 * 60,
                    Enabled = false
                };
                await _scheduleTaskService.InsertTaskAsync(task);
            }

            var seconds = Math.Max(1, model.SynchronizationPeriod) * 60 * 60;
            if (task.Enabled != model.AutoSynchronization || task.Seconds != seconds)
            {
                //schedule task has been modified
                task.Enabled = model.AutoSynchronization;
                task.Seconds = seconds;

                await _scheduleTaskService.UpdateTaskAsync(task);

                var warningMessage = await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Notification.PlanChanged.Warning");
                WarningNotification(warningMessage);
            }

            //license
            await _testDataPlugin.RefreshRegisterAsync();

            var message = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(message);

            return await Configure();
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("synchronization")]
        public async Task<IActionResult> Synchronization()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            //whether there are any active stores
            var hasActiveStores = false;
            foreach (var store in await _storeService.GetAllStoresAsync())
                hasActiveStores |= IsValidId(await GetSettingByStoreScopeAsync(store.Id));

            if (!hasActiveStores)
            {
                //no active stores
                var warningMessage = await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Synchronization.Failed");
                ErrorNotification(warningMessage);

                return await Configure();
            }

            //start synchronization
            var result = await _mailChimpManager.SynchronizeAsync(true);

            await LogDebugAsync($"SynchronizeAsync finished with results:" +
                $"Success: {result.Success}, OperationCount: {result.OperationCount}, BatchIds: {string.Join(",", result.BatchIds)}, MessageError: {result.Error}");

            if (!result.Success)
            {
                //cannot perform synchronization
                var message = string.IsNullOrEmpty(result.Error) ? await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Synchronization.Failed") : result.Error;
                ErrorNotification(message);
            }
            else if (result.OperationCount == 0)
            {
                //there is nothing to synchronize
                var message = await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Synchronization.NoData");
                WarningNotification(message);
            }
            else
            {
                //start synchronization
                await ClearSynchronizationCacheAsync();
                await _staticCacheManager.SetAsync(MailChimpDefaults.OperationNumberCacheKey, result.OperationCount);
                await _staticCacheManager.SetAsync(MailChimpDefaults.SynchronizationBatchIdsCacheKey, result.BatchIds.ToList());

                var message = await _localizationService.GetResourceAsync("Plugins.Misc.MailChimp.Synchronization.Started");
                SuccessNotification(message);
            }

            return await Configure();
        }

        public async Task<IActionResult> IsSynchronizationComplete()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            var operationNumber = await _staticCacheManager.GetAsync(MailChimpDefaults.OperationNumberCacheKey, () => 0);
            if (operationNumber == 0)
            {
                //the specified operation doesn't exist, so clear the synchronization data
                await ClearSynchronizationCacheAsync();

                return Json(true);
            }

            //get data for batches synchronization
            var batchIds = await _staticCacheManager.GetAsync(MailChimpDefaults.SynchronizationBatchIdsCacheKey, () => new List<string>());
            var operations = await _staticCacheManager.GetAsync(MailChimpDefaults.SynchronizationBatchesCacheKey, () => new Dictionary<string, int>());

            //get the number of performed operations for unfinished batches
            var changed = false;
            foreach (var batchId in batchIds.Where(id => !operations.ContainsKey(id)))
            {
                var operationCount = await _mailChimpManager.GetFinishedBatchOperationNumberAsync(batchId);
                if (operationCount != null)
                {
                    operations[batchId] = operationCount.Value;
                    changed = true;
                }
            }

            if (changed)
                await _staticCacheManager.SetAsync(MailChimpDefaults.SynchronizationBatchesCacheKey, operations);

            if (batchIds.All(operations.ContainsKey))
            {
                //synchronization completed
                await ClearSynchronizationCacheAsync();
                return Json(true);
            }

            //synchronization still goes on
            return new NullJsonResult();
        }

        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            _zendatraLogger.ClearLogFile();

            return RedirectToAction("Configure", "MailChimpSettings", new { area = AreaNames.Admin });
        }

        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            var data = await _zendatraLogger.ReadAllBytesAsync();

            if (data != null)
                return File(data, "text/plain", _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));

            return RedirectToAction("Configure", "MailChimpSettings", new { area = AreaNames.Admin });
        }

        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            var success = await _testDataPlugin.RenewTrialPeriodAsync();

            if (!success)
            {
                await LogDebugAsync(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                {
                    foreach (var message in _testDataPlugin.GetErrors())
                        ErrorNotification(message);
                }
            }
            else
            {
                SuccessNotification("Trial period extended.");
            }

            return RedirectToAction("Configure", "MailChimpSettings", new { area = AreaNames.Admin });
        }

        #endregion
    }
}
