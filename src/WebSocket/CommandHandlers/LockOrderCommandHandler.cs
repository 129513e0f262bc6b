/*
 * Places a timed hold on one order for a WebSocket request. It parses orderId and an optional
 * duration in seconds, then rejects missing, malformed, unknown, closed, deleted or already held
 * orders. It writes a marker comment on the order and starts OrdersSessionsManager.BlockOrder on a
 * background task. Handle polls the shared sessions manager until the hold appears or the task
 * ends, and only then replies with the order id and an expiry time. Closed and deleted orders are
 * passed to UnblockOrder before the error reply, and any exception becomes UNKNOWN_ERROR with
 * needAnswer set.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Orders;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class LockOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("LockOrderCommandHandler");
        private readonly string crmId;
        private readonly OrdersSessionsManager ordersSessionsManager;
        public LockOrderCommandHandler(OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.ordersSessionsManager = ordersSessionsManager;
            this.crmId = crmId;
        }

        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                var orderIdString = request.data.GetValue("orderId")?.ToString();
                // Duration defaults to 300 when absent and is parsed before orderId is checked. A
                // non-integer duration therefore throws into the catch and answers UNKNOWN_ERROR,
                // even when orderId is also missing or invalid.
                var duration = int.Parse(request.data.GetValue("duration")?.ToString() ?? "300");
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



                var order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order == null)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Order with id {orderId} not found";
                    result.data = new { errorCode = PluginErrorCodes.ORDER_NOT_FOUND };
                    result.errorCode = PluginErrorCodes.ORDER_NOT_FOUND;
                    return result;
                }

                // For a closed order, UnblockOrder is called for this id before refusing; the
                // deleted case below does the same.
                if (order.Status == OrderStatus.Closed)
                {
                    ordersSessionsManager.UnblockOrder(order.Id);
                    result.success = false;
                    result.data = new { errorCode = PluginErrorCodes.ORDER_CLOSED };
                    result.description = $"CrmId: {crmId}. Order with id {orderId} is closed";
                    result.errorCode = PluginErrorCodes.ORDER_CLOSED;
                    return result;
                }

                if (order.Status == OrderStatus.Deleted)
                {
                    ordersSessionsManager.UnblockOrder(order.Id);
                    result.success = false;
                    result.data = new { errorCode = PluginErrorCodes.ORDER_DELETED };
                    result.description = $"CrmId: {crmId}. Order with id {orderId} is deleted";
                    result.errorCode = PluginErrorCodes.ORDER_DELETED;
                    return result;
                }

                // A non-null session means a hold is already in place, which is answered as
                // ORDER_BLOCKED without touching the order. This check comes after the status
                // checks, so closed or deleted orders are unblocked instead of being reported as
                // held.
                if (ordersSessionsManager.GetOrderSession(orderId) != null)
                {
                    result.success = false;
                    result.data = new { errorCode = PluginErrorCodes.ORDER_BLOCKED };
                    result.errorCode = PluginErrorCodes.ORDER_BLOCKED;
                    result.description = $"CrmId: {crmId}. Order is already on hold";
                    return result;
                }
                // The order is read again before and after the comment change, so
                // ChangeOrderComment gets the current order and BlockOrder receives the order as
                // it stands after the edit.
                order = PluginContext.Operations.GetOrderById(order.Id);
                // The comment is written with credentials from CredentialsHelper before the hold
                // starts. If this call throws, no blocking task is started and the reply is
                // UNKNOWN_ERROR.
                PluginContext.Operations.ChangeOrderComment("Order editing by Sbertips...", order, CredentialsHelper.GetCredentials());
                order = PluginContext.Operations.GetOrderById(order.Id);
                // Blocking runs in the background for the whole hold. The reply waits until the
                // hold exists, so the next request sees it; if BlockOrder throws first, the failure
                // is logged and answered as UNKNOWN_ERROR.
                var blockFailed = false;
                var blocking = Task.Run(() =>
                {
                    try
                    {
                        ordersSessionsManager.BlockOrder(order, duration);
                    }
                    catch (Exception exception)
                    {
                        blockFailed = true;
                        _logger.ErrorOrder("Error while blocking order by lock order request", order, exception);
                    }
                });
                // Polls every 10 ms. The loop ends as soon as the session is visible or the task
                // has finished, whether BlockOrder returned or threw.
                while (ordersSessionsManager.GetOrderSession(orderId) == null && !blocking.IsCompleted)
                {
                    await Task.Delay(10);
                }
                // blockFailed is read only after the loop, when either the task has completed or
                // the session already exists.
                if (blockFailed)
                {
                    throw new InvalidOperationException($"Order {orderId} was not blocked");
                }
                result.success = true;
                result.description = $"CrmId: {crmId}. Order successfully locked";
                // expiredAt is counted from local time when the reply is built, not from when
                // BlockOrder started: with duration 300 at 12:00:00 it gives 12:05:00.
                result.data = new
                {
                    orderId = order.Id,
                    expiredAt = DateTime.Now.AddSeconds(duration)
                };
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
