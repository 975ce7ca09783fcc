using MelveVo.Plugin.Misc.MailChimp.Domain;
using MelveVo.Plugin.Misc.MailChimp.Logger;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.MailChimp.Models
{
    public record ConfigureModel : BaseNopModel
    {
        public ConfigureModel()
        {
            AvailableLists = new List<SelectListItem>();
        }

        public int ActiveStoreScopeConfiguration { get; set; }

        public bool SynchronizationStarted { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.ApiKey")]
        [DataType(DataType.Password)]
        public string ApiKey { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.AccountInfo")]
        public string AccountInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.PassEcommerceData")]
        public bool PassEcommerceData { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.PassOnlySubscribed")]
        public bool PassOnlySubscribed { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.List")]
        public string ListId { get; set; }
        public bool ListId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLists { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.AutoSynchronization")]
        public bool AutoSynchronization { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.SynchronizationPeriod")]
        public int SynchronizationPeriod { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.BatchOperationNumber")]
        public int BatchOperationNumber { get; set; }

        public string WebhookUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.MailChimp.Settings.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }
        public string TrialPeriodEnd { get; set; }
    }
}
