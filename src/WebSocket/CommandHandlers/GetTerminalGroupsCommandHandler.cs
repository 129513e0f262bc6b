/*
 * Reports the terminal groups known to PluginContext.Operations for a WebSocket request, tagging
 * each with the organization and crm ids held by Websocket. It reads nothing from the request and
 * sets no description on success. An exception becomes UNKNOWN_ERROR with needAnswer set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Orders;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class GetTerminalGroupsCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("GetTerminalGroupsCommandHandler");
        private readonly string crmId;
        private readonly OrdersSessionsManager ordersSessionsManager;
        public GetTerminalGroupsCommandHandler(OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.ordersSessionsManager = ordersSessionsManager;
            this.crmId = crmId;
        }

        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                // organizationId and crmId come from Websocket, not from the crmId field, which
                // appears only in error descriptions. The Select is not materialized with ToList,
                // so the group list is read each time terminalGroups is enumerated.
                result.data = new
                {
                    terminalGroups = PluginContext.Operations.GetTerminalsGroups().Select(x => new
                    {
                        organizationId = Websocket.OrganizationId,
                        crmId = Websocket.CrmId,
                        terminalId = x.Id,
                        name = x.Name
                    })
                };
                result.success = true;
                return result;
            }
            catch (Exception exception)
            {
                _logger.Error("Error while handling", exception);
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. {exception.Message}",
                    errorCode = PluginErrorCodes.UNKNOWN_ERROR,
                    data = new { errorCode = PluginErrorCodes.UNKNOWN_ERROR },
                    needAnswer = true
                };
            }
        }
    }
}
