using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.MailChimp.Services;

public static class SettingsMigrator
{
  private const string OldPrefix = "mailchimpsettings.";
  private const string NewPrefix = "Misc.MailChimp";
  private static volatile bool _isCached;
  private static readonly string[] _nopTeamProprietarySettings = new[] { "apikey", "bigcommercestore", "bigcommercetoken", "clientid", "clientsecret" };

  public static async Task<bool> MigrateAsync(ISettingService settingService, IPluginService pluginService, bool force = false)
  {
    if (_isCached && !force)
      return false;

    if (await settingService.GetSettingAsync($"{OldPrefix}connection") is not null)
    {
      // Already migrated
      _isCached = true;
      return false;
    }

    var allSettings = await settingService.GetAllSettingsAsync();
    var oldSettings = allSettings.Where(x => x.Name?.StartsWith(OldPrefix, StringComparison.OrdinalIgnoreCase) == true).ToList();
    if (!oldSettings.Any())
    {
      _isCached = true;
      return false;
    }

    var supportedProperties = typeof(MailChimpConnectorSettings)
      .GetProperties()
      .Select(static property => property.Name)
      .Append("clientId")
      .ToDictionary(static name => name.ToLowerInvariant(), static name => name);
    var newPrefix = $"{nameof(MailChimpConnectorSettings)}.";
    var existingSettings = allSettings
      .Where(x => x.Name?.StartsWith(newPrefix, StringComparison.OrdinalIgnoreCase) == true)
      .Select(static setting => (Name: setting.Name.ToLowerInvariant(), setting.StoreId))
      .ToHashSet();

    var migratedCount = 0;
    foreach (var setting in oldSettings)
    {
      if (!supportedProperties.TryGetValue(setting.Name[OldPrefix.Length..].ToLowerInvariant(), out var property))
        continue;
      var newName = newPrefix + property;
      if (existingSettings.Contains((newName.ToLowerInvariant(), setting.StoreId)))
        continue;

      await settingService.SetSettingAsync(newName, setting.Value, setting.StoreId, false);
      migratedCount++;
    }

    var nopTeamPlugin = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>("NopTeam.Misc.MailChimp");
    var nopTeamPluginInstalled = nopTeamPlugin is not null;
    var settingsToDelete = oldSettings.Where(x => !nopTeamPluginInstalled || !_nopTeamProprietarySettings.Contains(x.Name[OldPrefix.Length..].ToLowerInvariant())).ToList();
    if (settingsToDelete.Any())
      await settingService.DeleteSettingsAsync(settingsToDelete);

    await settingService.ClearCacheAsync();
    _isCached = true;

    return migratedCount > 0;
  }
}
