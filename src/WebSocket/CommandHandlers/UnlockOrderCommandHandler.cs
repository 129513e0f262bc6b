/*
 * Handles a websocket request to release the lock that a session holds on an order. The orderId in
 * the payload must be present, parse as a Guid, name an order the host knows and have a session in
 * OrdersSessionsManager. Each failed check returns an unsuccessful result with its own error code,
 * and the unlock happens only after all checks pass. Every description carries the crmId.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Orders;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class UnlockOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("UnlockOrderCommandHandler");
        private readonly string crmId;
        private readonly OrdersSessionsManager ordersSessionsManager;

        public UnlockOrderCommandHandler(OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.ordersSessionsManager = ordersSessionsManager;
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            CommandHandleResult result = new CommandHandleResult();

            try
            {
                // A missing key gives null through ?., so an absent orderId and an empty one both
                // fail the next check.
                var orderId = request.data.GetValue("orderId")?.ToString();
                if (String.IsNullOrEmpty(orderId))
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. OrderId is not provided";
                    // The error code goes into the data payload as well as into errorCode.
                    result.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return result;
                }

                // A non-Guid string such as "abc" is rejected here and is never looked up as an
                // order.
                if (!Guid.TryParse(orderId, out Guid orderGuid))
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Invalid format orderId={orderId}. It must be Guid";
                    result.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return result;
                }

                // Checked before the session, so an order the host doesn't know is reported as
                // ORDER_NOT_FOUND.
                var foundOrder = PluginContext.Operations.TryGetOrderById(orderGuid);
                if (foundOrder == null)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Order with id {orderGuid} not found";
                    result.data = new { errorCode = PluginErrorCodes.ORDER_NOT_FOUND };
                    result.errorCode = PluginErrorCodes.ORDER_NOT_FOUND;
                    return result;
                }

                var orderSession = ordersSessionsManager.GetOrderSession(orderGuid);
                // No session means the order is not locked. That case is reported as
                // ORDER_NOT_LOCKED, not as success.
                if (orderSession == null)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Order already unlocked";
                    result.data = new { errorCode = PluginErrorCodes.ORDER_NOT_LOCKED };
                    result.errorCode = PluginErrorCodes.ORDER_NOT_LOCKED;
                    return result;
                }

                // foundOrder.Id is the id that was looked up, so it equals orderGuid.
                ordersSessionsManager.UnblockOrder(foundOrder.Id);
                result.success = true;
                result.description = $"CrmId: {crmId}. Order successfully unlocked";
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling", ex);
                // Unexpected exceptions become UNKNOWN_ERROR with needAnswer set. The validation
                // failures above leave needAnswer at its default.
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. " + ex.Message,
                    errorCode = PluginErrorCodes.UNKNOWN_ERROR,
                    data = new { errorCode = PluginErrorCodes.UNKNOWN_ERROR },
                    needAnswer = true
                };
            }
        }
    }
}
