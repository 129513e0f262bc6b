/*
 * Answers a WebSocket request for one order: it reads orderId from request.data, checks that the
 * value is present and parses as a Guid, then looks the order up through PluginContext.Operations
 * and returns it converted by OrderConverter. Before replying with a found order, it registers the
 * id with the OrderChangeNotificationManager passed in at construction. Each failure returns early
 * with success false, a description prefixed with the crmId, and the same error code in both
 * errorCode and data. Any exception becomes UNKNOWN_ERROR with needAnswer set.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Orders;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class GetOrderInfoCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("GetOrderInfoCommandHandler");
        private readonly string crmId;
        private readonly OrderChangeNotificationManager orderChangeNotificationManager;
        public GetOrderInfoCommandHandler(OrderChangeNotificationManager orderChangeNotificationManager, string crmId)
        {
            this.orderChangeNotificationManager = orderChangeNotificationManager;
            this.crmId = crmId;
        }

        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                _logger.InfoCallerOnly();
                // If GetValue returns null, the ?. leaves orderIdString null, and the next check
                // rejects that together with an empty string as INVALID_PAYLOAD_FORMAT.
                var orderIdString = request.data.GetValue("orderId")?.ToString();
                if (string.IsNullOrEmpty(orderIdString))
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. OrderId is not provided";
                    result.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return result;
                }

                if (!Guid.TryParse(orderIdString, out var orderId))
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Invalid format orderId={orderIdString}. It must be Guid";
                    result.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return result;
                }

                // A null from the lookup is answered as ORDER_NOT_FOUND, so only an order that
                // exists reaches the registration below.
                var iikoOrder = PluginContext.Operations.TryGetOrderById(orderId);
                if (iikoOrder == null)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Order with id {orderId} not found";
                    result.data = new { errorCode = PluginErrorCodes.ORDER_NOT_FOUND };
                    result.errorCode = PluginErrorCodes.ORDER_NOT_FOUND;
                    return result;
                }

                // Registration happens only after validation and lookup have succeeded, so an id
                // that failed any check is never added to the notification manager.
                orderChangeNotificationManager.AddOrder(orderId);

                // Conversion runs after registration, so if ConvertToOrder throws, the id stays
                // registered while the reply becomes UNKNOWN_ERROR.
                result.data = OrderConverter.ConvertToOrder(iikoOrder);
                result.success = true;
                result.description = "Success";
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
