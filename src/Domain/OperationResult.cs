using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.MailChimp.Domain
{
    public class OperationResult
    {
        [JsonProperty(PropertyName = "status_code")]
        public string StatusCode { get; set; }

        [JsonProperty(PropertyName = "operation_id")]
        public string OperationId { get; set; }

        [JsonProperty(PropertyName = "response")]
        public string ResponseString { get; set; }
    }
}
