/*
 * Server reply holding pending commands under "commands". When the key is absent, the list stays
 * empty, not null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Models
{
    public class RemoteCommandsResponse
    {
        [JsonProperty("commands")]
        public List<RemoteCommandResponse> Commands { get; set; } = new List<RemoteCommandResponse>();
    }
}
