/*
 * Answers a health-check request with the plugin version, the host application version and the
 * crmId, after first sending log files through LogSenderProvider for that request. Both versions
 * are read once in the constructor and reused by every Handle call on the same instance.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.LogSender;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class HealthCheckCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("HealthCheckCommandHandler");
        private readonly string crmId;
        private readonly string iikoVersion;
        private readonly string pluginVersion;
        public HealthCheckCommandHandler(string crmId)
        {
            iikoVersion = PluginContext.Integration.GetApplicationVersion();
            pluginVersion = MiriZo.FileVersion;
            this.crmId = crmId;
        }
        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                _logger.InfoCallerOnly();
                // The reply waits for log sending to finish; if that throws, the health check
                // itself answers as failed with UNKNOWN_ERROR.
                await LogSenderProvider.SendLogFilesByRequest(request);
                return new CommandHandleResult
                {
                    success = true,
                    needAnswer = true,
                    data = new { pluginVersion, iikoVersion, crmId }
                };
            }
            catch (Exception exception)
            {
                _logger.Error("Error while handling", exception);
                // This result takes the crmId from the request rather than from the field, and,
                // unlike the success result, it does not set needAnswer.
                return new CommandHandleResult
                {
                    success = false,
                    errorCode = PluginErrorCodes.UNKNOWN_ERROR,
                    data = new { errorCode = PluginErrorCodes.UNKNOWN_ERROR },
                    description = $"CrmId: {request.crmId}. {exception.Message}",
                };
            }
        }
    }
}
