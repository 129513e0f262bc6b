using System;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Models
{
    /// <summary>
    /// One command from the server. Type names the command class, e.g. "GetLog" or "Get_Log".
    /// </summary>
    public class RemoteCommandResponse
    {
        public Guid CommandId { get; set; }
        public string Type { get; set; }
    }
}
