/*
 * Runs as a remote command that uploads log files and reports whether the upload succeeded.
 * Execute builds a default request and passes the command Id and the restaurant's CRM id, which is
 * null when the host has no restaurant. It then waits for the upload to finish and maps Success to
 * the command result, copying the description.
 */
using JetBrains.Annotations;
using Brarovo.Front.Api.MiriZo.LogSender;
using Brarovo.Front.Api.MiriZo.LogSender.Models;
using Brarovo.Front.Api.MiriZo.RemoteCommands.Enums;
using Brarovo.Front.Api.MiriZo.RemoteCommands.Models;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Commands
{
    /// <summary>
    /// Sends today's plug-in log files, as the command "GetLog" (or "Get_Log") asks; created by
    /// RemoteCommandCreator.
    /// </summary>
    [UsedImplicitly]
    public class GetLogCommand : BaseRemoteCommand
    {
        public GetLogCommand(RemoteCommandResponse response) : base(response)
        {
        }

        protected override RemoteCommandExecuteResult Execute()
        {
            var crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            // Blocking on GetResult means the upload's outcome is known before Execute returns.
            var result = LogSenderProvider.SendLogFiles(new GetLogFilesFromPluginRequestData(), Id, crmId).GetAwaiter().GetResult();
            return new RemoteCommandExecuteResult
            {
                Result = result.Success ? RemoteCommandResult.Success : RemoteCommandResult.Failed,
                Description = result.Description
            };
        }
    }
}
