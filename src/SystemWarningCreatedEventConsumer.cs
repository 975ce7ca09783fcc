using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.MailChimp;

/// <summary>
/// Represents an event for show message about licence activation in admin area.
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _testDataPlugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
    {
        _testDataPlugin = testDataPlugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();

        if (string.IsNullOrEmpty(message))
            return;

        eventMessage.SystemWarnings.Add(new ()
        {
            Level = SystemWarningLevel.Warning,
            Text = $"{PluginLog.SystemName}. {message}",
            DontEncode = true
        });
    }
}
