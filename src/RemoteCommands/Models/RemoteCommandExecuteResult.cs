/*
 * A command's result code plus the text explaining a delay or failure.
 */
using Brarovo.Front.Api.MiriZo.RemoteCommands.Enums;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Models
{
    public class RemoteCommandExecuteResult
    {
        public RemoteCommandResult Result { get; set; }
        public string Description { get; set; }
    }
}
