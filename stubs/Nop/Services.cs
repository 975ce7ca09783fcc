// Stand-in for the host program's services (Nop.Services…) that the plug-in calls, doing their work over the stand-in's repositories.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static Nop.Core.Caching.CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary");
    }

    public interface ISettingService
    {
        Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task<IList<Setting>> GetAllSettingsAsync();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingsAsync(IList<Setting> settings);
        Task ClearCacheAsync();
    }

    /// <summary>Settings kept per store under "{SettingsType}.{Property}", names case-insensitive</summary>
    public class SettingService(IRepository<Setting> settingRepository) : ISettingService
    {
        private static string Key<T>(string propertyName) => $"{typeof(T).Name}.{propertyName}";

        private static PropertyInfo Property<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            (PropertyInfo)((MemberExpression)keySelector.Body).Member;

        private static object To(string value, Type type) => TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);

        public async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            // Queries the table on every call, while the host reads from its cached dictionary of
            // all settings.
            var name = key.Trim().ToLowerInvariant();
            var settings = await settingRepository.Table.Where(setting => setting.Name.ToLower() == name).ToListAsync();
            return settings.FirstOrDefault(setting => setting.StoreId == storeId)
                ?? (loadSharedValueIfNotFound ? settings.FirstOrDefault(setting => setting.StoreId == 0) : null);
        }

        public async Task<IList<Setting>> GetAllSettingsAsync() => await settingRepository.Table.ToListAsync();

        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = await GetSettingAsync(key, storeId, loadSharedValueIfNotFound);
            return setting == null ? defaultValue : (T)To(setting.Value, typeof(T));
        }

        /// <summary>
        /// clearCache is ignored here, while the host clears its settings cache after saving when
        /// it is true.
        /// </summary>
        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            var text = value == null ? string.Empty : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            var setting = await GetSettingAsync(key, storeId);
            if (setting == null)
                await settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
            else
            {
                setting.Value = text;
                await settingRepository.UpdateAsync(setting);
            }
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                var setting = await GetSettingAsync(Key<T>(property.Name), storeId, true);
                if (setting != null)
                    property.SetValue(settings, To(setting.Value, property.PropertyType));
            }

            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                await SetSettingAsync(Key<T>(property.Name), property.GetValue(settings), storeId, false);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            var property = Property(keySelector);
            return SetSettingAsync(Key<T>(property.Name), property.GetValue(settings), storeId, clearCache);
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (await GetSettingAsync(Key<T>(Property(keySelector).Name), storeId) is { } setting)
                await settingRepository.DeleteAsync(setting);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            await GetSettingAsync(Key<T>(Property(keySelector).Name), storeId) != null;

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var names = typeof(T).GetProperties().Select(p => Key<T>(p.Name).ToLowerInvariant()).ToList();
            return settingRepository.DeleteAsync(setting => names.Contains(setting.Name.ToLower()));
        }

        public Task DeleteSettingsAsync(IList<Setting> settings)
        {
            var ids = settings.Select(setting => setting.Id).ToList();
            return settingRepository.DeleteAsync(setting => ids.Contains(setting.Id));
        }

        /// <summary>
        /// Does nothing here because nothing is cached, while the host empties its settings cache.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Plugins
{
    public enum LoadPluginsMode
    {
        All,
        InstalledOnly,
        NotInstalledOnly
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
    }

    /// <summary>The plug-in described by the plugin.json beside the host; installed versions, of other plug-ins too, kept in a JSON file that the host names</summary>
    public class PluginService : IPluginService
    {
        public static string InstalledPluginsFilePath { get; set; } = "plugins.json";

        public static PluginDescriptor Descriptor =>
            JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.json")));

        public static Dictionary<string, string> InstalledVersions
        {
            get => File.Exists(InstalledPluginsFilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(InstalledPluginsFilePath)) : [];
            set => File.WriteAllText(InstalledPluginsFilePath, JsonConvert.SerializeObject(value));
        }

        public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
        {
            // Only this plug-in's plugin.json is read, while the host reads the description in
            // every plug-in folder, so other installed plug-ins come back here with just a system
            // name.
            var descriptor = Descriptor;
            var isThisPlugin = descriptor.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase);
            if (!isThisPlugin)
                descriptor = new PluginDescriptor { SystemName = systemName };
            descriptor.Installed = InstalledVersions.ContainsKey(descriptor.SystemName);
            var found = (isThisPlugin || descriptor.Installed)
                && (loadMode == LoadPluginsMode.All || descriptor.Installed == (loadMode == LoadPluginsMode.InstalledOnly));
            return Task.FromResult(found ? descriptor : null);
        }
    }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin : Nop.Services.Plugins.IPlugin { }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null);
    }

    public class Logger(Microsoft.Extensions.Logging.ILogger<Logger> logger) : ILogger
    {
        /// <summary>
        /// Writes to ASP.NET Core logging here, while the host stores a log record in its database.
        /// </summary>
        public Task WarningAsync(string message, Exception exception = null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, exception, "{Message}", message);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync();
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService(IRepository<ScheduleTask> taskRepository) : IScheduleTaskService
    {
        public Task<ScheduleTask> GetTaskByTypeAsync(string type) => taskRepository.Table.Where(task => task.Type == type).FirstOrDefaultAsync();
        public async Task<IList<ScheduleTask>> GetAllTasksAsync() => await taskRepository.Table.ToListAsync();
        public Task InsertTaskAsync(ScheduleTask task) => taskRepository.InsertAsync(task);
        public Task UpdateTaskAsync(ScheduleTask task) => taskRepository.UpdateAsync(task);
        public Task DeleteTaskAsync(ScheduleTask task) => taskRepository.DeleteAsync(task);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    }

    public class CustomerService(IRepository<CustomerRole> roleRepository) : ICustomerService
    {
        public Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) =>
            roleRepository.Table.Where(role => role.SystemName == systemName).FirstOrDefaultAsync();
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
    }

    public class LanguageService(IRepository<Language> languageRepository) : ILanguageService
    {
        /// <summary>
        /// Ordered by Id only, while the host orders languages by display order, then Id.
        /// </summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) =>
            await languageRepository.Table.Where(language => showHidden || language.Published).OrderBy(language => language.Id).ToListAsync();
    }

    /// <summary>Resources of the first language; the key itself where none is found</summary>
    public class LocalizationService(IRepository<LocaleStringResource> resourceRepository, ILanguageService languageService) : ILocalizationService
    {
        public async Task<string> GetResourceAsync(string resourceKey)
        {
            // Uses the first published language, while the host uses the current customer's
            // working language.
            var languageId = (await languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id;
            var name = resourceKey.ToLowerInvariant();
            var resource = await resourceRepository.Table
                .Where(r => r.LanguageId == languageId && r.ResourceName.ToLower() == name).FirstOrDefaultAsync();
            return resource?.ResourceValue ?? resourceKey;
        }
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Notifications kept in TempData["notifications"] as JSON pairs of type and text, until a page shows them</summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory) : INotificationService
    {
        private void Add(string type, string message)
        {
            var tempData = tempDataDictionaryFactory.GetTempData(httpContextAccessor.HttpContext);
            var list = tempData.Peek("notifications") is string json ? JsonConvert.DeserializeObject<List<string[]>>(json) : [];
            list.Add([type, message]);
            tempData["notifications"] = JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// encode is ignored here, while the host HTML-encodes the message when it is true.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => Add("success", message);
        public void WarningNotification(string message, bool encode = true) => Add("warning", message);
        public void ErrorNotification(string message, bool encode = true) => Add("error", message);
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermissionProvider
    {
        public const string ManageSettings = "Configuration.ManageSettings";
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>Sign-in stand-in: the admin is always allowed</summary>
    public class PermissionService : IPermissionService
    {
        /// <summary>
        /// The host checks the current customer's roles for the permission.
        /// </summary>
        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService(IRepository<Store> storeRepository) : IStoreService
    {
        /// <summary>
        /// Ordered by Id only, while the host orders stores by display order, then Id.
        /// </summary>
        public async Task<IList<Store>> GetAllStoresAsync() => await storeRepository.Table.OrderBy(store => store.Id).ToListAsync();
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}
