using System.Threading.Tasks;
using MelveVo.Plugin.Misc.MailChimp.Services;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Misc.MailChimp.Controllers
{
    /// <summary>
    /// Represents a controller for the webhooks that MailChimp calls
    /// </summary>
    public class MailChimpWebhookController : Controller
    {
        #region Fields

        private readonly MailChimpManager _mailChimpManager;
        private readonly MailChimpConnectorSettings _mailChimpSettings;

        #endregion

        #region Ctor

        public MailChimpWebhookController(MailChimpManager mailChimpManager,
            MailChimpConnectorSettings mailChimpSettings)
        {
            _mailChimpManager = mailChimpManager;
            _mailChimpSettings = mailChimpSettings;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Finished batches; MailChimp's check of the URL (GET) is answered OK
        /// </summary>
        public async Task<IActionResult> BatchWebhookHandler()
        {
            if (Request.HasFormContentType)
                await _mailChimpManager.HandleBatchWebhookAsync(Request.Form);

            return Ok();
        }

        /// <summary>
        /// Changes of the list members; MailChimp's check of the URL (GET) is answered OK
        /// </summary>
        public async Task<IActionResult> FullWebhookHandler(string webhookKey)
        {
            if (string.IsNullOrEmpty(webhookKey) || webhookKey != _mailChimpSettings.WebhookKey)
                return BadRequest();

            if (Request.HasFormContentType)
                await _mailChimpManager.HandleWebhookAsync(Request.Form);

            return Ok();
        }

        #endregion
    }
}
