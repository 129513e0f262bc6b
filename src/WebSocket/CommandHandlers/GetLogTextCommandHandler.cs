/*
 * Handles a WebSocket command by passing the whole request to
 * LogSenderProvider.SendLogTextByRequest and awaiting it. It reports success, with no data, only
 * after that task completes. Any exception is logged and answered with UNKNOWN_ERROR, and both
 * outcomes set needAnswer.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.LogSender;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    /// <summary>
    /// This JetBrains annotation marks the type as used, keeping code-inspection tools from
    /// flagging it when no direct reference exists.
    /// </summary>
    [UsedImplicitly]
    public class GetLogTextCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetLogTextCommandHandler));
        private readonly string crmId;
        public GetLogTextCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                _logger.InfoCallerOnly();
                // An exception thrown by the send surfaces at this await and ends in the catch
                // below.
                await LogSenderProvider.SendLogTextByRequest(request);
                return new CommandHandleResult {success = true, needAnswer = true};
            }
            catch (Exception e)
            {
                _logger.Error("Error while handling", e);
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. {e.Message}",
                    errorCode = PluginErrorCodes.UNKNOWN_ERROR,
                    data = new {errorCode = PluginErrorCodes.UNKNOWN_ERROR},
                    needAnswer = true
                };
            }
        }
    }
}
