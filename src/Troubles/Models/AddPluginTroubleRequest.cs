/*
 * Request body for reporting a plugin trouble. The enum is written under "trouble", and the
 * description is left out of the JSON when it is null.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Troubles.Enums;

namespace Brarovo.Front.Api.MiriZo.Troubles.Models
{
    public class AddPluginTroubleRequest : BaseReqRespModel
    {
        [JsonProperty("trouble")]
        public PluginTroubleType Trouble { get; set; }

        [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }
    }
}
