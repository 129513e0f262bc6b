using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.RemoteCommands.Enums;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Models
{
    /// <summary>
    /// The result of one command, posted under the command's id.
    /// </summary>
    public class AddRemoteCommandResultRequest : BaseReqRespModel
    {
        [JsonProperty("result")]
        public RemoteCommandResult Result { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
