/*
 * Handles a websocket request that overwrites the QR header text and the service name in the
 * stored settings, then saves them. Values are stored as sent: a missing key stores null, and
 * nothing is validated. Any exception while reading or saving is reported as
 * ERR_QR_DISPLAY_UPDATE_FAILED together with its message.
 */
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Properties;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class UpdateQrDisplaySettingsCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("UpdateQrDisplaySettingsCommandHandler");
        private readonly string crmId;

        public UpdateQrDisplaySettingsCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            CommandHandleResult result = new CommandHandleResult();

            try
            {
                string qrHeaderText = request.data.GetValue("qrHeaderText")?.ToString();
                string serviceName = request.data.GetValue("serviceName")?.ToString();

                // Both values are assigned before the single save, so they are persisted together.
                Settings.Default.qrHeaderText = qrHeaderText;
                Settings.Default.serviceName = serviceName;
                
                SettingsSaver.SafeSaveSettings();
                
                result.success = true;
                result.description = $"CrmId: {crmId}. QR display settings updated successfully";
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling", ex);
                // needAnswer is set only on this failure path; a successful result leaves it at
                // its default.
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. " + ex.Message,
                    errorCode = PluginErrorCodes.ERR_QR_DISPLAY_UPDATE_FAILED,
                    data = new { errorCode = PluginErrorCodes.ERR_QR_DISPLAY_UPDATE_FAILED },
                    needAnswer = true
                };
            }
        }
    }
}
