/*
 * Handles a WebSocket command that writes two values from the request's data object into the
 * application's default settings and saves them once through SettingsSaver. The surface code is
 * parsed and range-checked before anything is written, so a rejected request leaves both settings
 * unchanged. Any exception, including a failed parse, ends in the single catch, which logs it and
 * answers with ERR_SETTINGS_APPLY_FAILED and needAnswer set.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.Troubles;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    /// <summary>
    /// Applies qrSurfaceCode (0 to 3) and drasarenRestInstitutionId from the request data and saves the
    /// settings.
    /// </summary>
    public class ApplySettingsCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(ApplySettingsCommandHandler));
        /// <summary>
        /// Used only as a prefix in every response description.
        /// </summary>
        private readonly string crmId;
        public ApplySettingsCommandHandler(
            string crmId)
        {
            this.crmId = crmId;
        }

        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            CommandHandleResult command_handle_result = new CommandHandleResult();
            try
            {
                // A missing key gives null here through the null-conditional ToString.
                string surfCode = request.data.GetValue("qrSurfaceCode")?.ToString();
                // A missing id is stored as "-1". It is set only once qrSurfaceCode is accepted.
                string drasarenRestInstitutionIdStr = request.data.GetValue("drasarenRestInstitutionId")?.ToString() ?? "-1";

                // int.Parse throws on null (key missing) or on non-integer text such as "abc" or
                // "2.5". That goes to the catch and yields ERR_SETTINGS_APPLY_FAILED, not
                // INVALID_PAYLOAD_FORMAT.
                int qrSurfaceCode = int.Parse(surfCode);
                // For example, 3 passes and 4 or -1 are rejected. The early return happens before
                // either setting is touched.
                if (qrSurfaceCode < 0 || qrSurfaceCode > 3)
                {
                    command_handle_result.description = $"CrmId: {crmId}. qrSurfaceCode must be between 0 and 3";
                    command_handle_result.success = false;
                    command_handle_result.data = new {errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT};
                    command_handle_result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return command_handle_result;
                }

                // Both settings are assigned before the single save call, so they are persisted
                // together.
                Settings.Default.drasarenRestInstitutionId = drasarenRestInstitutionIdStr;
                Settings.Default.qrSurfaceCode = qrSurfaceCode;
                SettingsSaver.SafeSaveSettings();
                command_handle_result.success = true;
                command_handle_result.description = $"CrmId: {crmId}. Settings applied successfully";
                return command_handle_result;
            }
            catch (Exception e)
            {
                // The exception message also goes into the description, after the CrmId prefix.
                _logger.Error("Error while handling", e);
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. {e.Message}",
                    errorCode = PluginErrorCodes.ERR_SETTINGS_APPLY_FAILED,
                    data = new {errorCode = PluginErrorCodes.ERR_SETTINGS_APPLY_FAILED},
                    needAnswer = true
                };
            }
        }
    }
}
