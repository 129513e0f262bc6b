/*
 * Handles a WebSocket command that undoes a split order. It moves every item of a child order back
 * into the parent named in the child's "parent" external data, deletes the child, and removes the
 * child's id from the JSON id list kept under the parent's "data" key. Validation steps return
 * early with INVALID_PAYLOAD_FORMAT, ORDER_NOT_FOUND or ORDER_CLOSED before anything changes.
 * Changes go through the child's session from OrdersSessionsManager, while reads go through
 * PluginContext.Operations, and each order is read again after a change.
 * EntityAlreadyInUseException becomes ORDER_BLOCKED with an error message shown in the front UI,
 * and other exceptions become UNKNOWN_ERROR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Orders;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.Troubles;
using Brarovo.Front.Api.MiriZo.Extensions;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class CancelSplitOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CancelSplitOrderCommandHandler));
        private readonly string crmId;
        /// <summary>
        /// This is the source of the per-order session used for every change this handler makes.
        /// </summary>
        private readonly OrdersSessionsManager ordersSessionsManager;
        public CancelSplitOrderCommandHandler(OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.ordersSessionsManager = ordersSessionsManager;
            this.crmId = crmId;
        }
        
        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            CommandHandleResult command_handle_result = new CommandHandleResult();
            try
            {
                _logger.InfoCallerOnly();
                
                // A missing key gives null and an empty value gives "", and both are caught by the
                // next check.
                string childOrderIdString = request.data.GetValue("childOrderId")?.ToString();
                if (string.IsNullOrEmpty(childOrderIdString))
                {
                     command_handle_result.success = false;
                     command_handle_result.description = $"CrmId: {crmId}. cchildOrderId not provided";
                     command_handle_result.data =new {errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT};
                     command_handle_result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                     return command_handle_result;
                }

                // Only text that Guid.TryParse accepts gets past this point, so text such as "123"
                // is rejected.
                if (!Guid.TryParse(childOrderIdString, out var child_order_id))
                {
                     command_handle_result.success = false;
                     command_handle_result.description = $"CrmId: {crmId}. Invalid format for childOrderId={childOrderIdString}. It must be a Guid";
                     command_handle_result.data =new {errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT};
                     command_handle_result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                     return command_handle_result;
                }

                // The lookup returns null for an unknown id, which is answered with
                // ORDER_NOT_FOUND.
                IOrder child_order = PluginContext.Operations.TryGetOrderById(child_order_id);
                if (child_order is null)
                {
                     command_handle_result.success = false;
                     command_handle_result.description = $"CrmId: {crmId}. Order with childOrderId {child_order_id} not found";
                     command_handle_result.data =new {errorCode = PluginErrorCodes.ORDER_NOT_FOUND};
                     command_handle_result.errorCode = PluginErrorCodes.ORDER_NOT_FOUND;
                     return command_handle_result;
                }

                if (child_order.Status == OrderStatus.Closed)
                {
                    command_handle_result.success = false;
                    command_handle_result.description = $"CrmId: {crmId}. Order with childOrderId {child_order_id} is already closed";
                    command_handle_result.data =new {errorCode = PluginErrorCodes.ORDER_CLOSED};
                    command_handle_result.errorCode = PluginErrorCodes.ORDER_CLOSED;
                    return command_handle_result;
                }
                
                // Falls back to PluginContext.Operations when the manager has no session for this
                // order.
                IOperationService childSession = ordersSessionsManager.GetOrderSession(child_order.Id) ?? PluginContext.Operations;
                
                // A missing "parent" value makes Guid.Parse throw (UNKNOWN_ERROR) before anything
                // is changed.
                string parent_order_id_str = PluginContext.Operations.TryGetOrderExternalDataByKey(child_order, "parent");
                // GetOrderById is used here, not the Try variant, so this lookup is not
                // null-checked.
                IOrder parent_order = PluginContext.Operations.GetOrderById(Guid.Parse(parent_order_id_str));

                // This check runs before the child's bill is cancelled, so this error leaves the
                // child as it was.
                if (parent_order.Status == OrderStatus.Closed)
                {
                     command_handle_result.success = false;
                     command_handle_result.description = $"CrmId: {crmId}. Parent order is already closed";
                     command_handle_result.data =new {errorCode = PluginErrorCodes.ORDER_CLOSED};
                     command_handle_result.errorCode = PluginErrorCodes.ORDER_CLOSED;
                     return command_handle_result;
                }

                // The bill is cancelled and the order is read again, so the calls below see the
                // current state.
                if (child_order.Status == OrderStatus.Bill)
                {
                    // The credentials are fetched fresh for each call, as they are in every change
                    // below.
                    childSession.CancelBill(child_order, CredentialsHelper.GetCredentials());
                    child_order= PluginContext.Operations.GetOrderById(child_order.Id);
                }
                
                // The parent leaves Bill status too, before items are moved into it. This is done
                // through the child's session, the same one used for the moves.
                if (parent_order.Status == OrderStatus.Bill)
                {
                    childSession.CancelBill(parent_order, CredentialsHelper.GetCredentials());
                    parent_order= PluginContext.Operations.GetOrderById(parent_order.Id);
                }
                
                // ToList casts every item before the first move. An item that is not an
                // IOrderCookingItem therefore throws before any item moves, though bills cancelled
                // above stay cancelled.
                foreach (var orderItem in child_order.Items.Cast<IOrderCookingItem>().ToList())
                {
                    // The guest is matched by name, and the first parent guest with the same name
                    // wins. When none matches, FirstOrDefault passes null as the target guest.
                    childSession.MoveOrderItemToAnotherOrder(orderItem, child_order, parent_order.Guests.FirstOrDefault(x => x.Name == orderItem.Guest?.Name), parent_order, CredentialsHelper.GetCredentials());
                    // The parent is read again after each move, so the next move and the final
                    // result receive its current version.
                    parent_order = PluginContext.Operations.GetOrderById(parent_order.Id);
                }

                // The child is read again after the moves, so the delete gets its current, emptied
                // state.
                child_order = PluginContext.Operations.GetOrderById(child_order.Id);
                childSession.DeleteOrder(child_order, CredentialsHelper.GetCredentials());
                
                // The parent's "data" entry holds a JSON array of child order Guids. A missing
                // entry is treated as an empty list.
                string json = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(parent_order.Id),"data");
                List<Guid> child_orders_ids = json == null ? new List<Guid>() : JsonConvert.DeserializeObject<List<Guid>>(json);
                // Remove drops the first matching id and does nothing if the id is absent. For
                // example, [A, B] with child A removed is written back as [B].
                child_orders_ids.Remove(child_order.Id);
                PluginContext.Operations.AddOrderExternalData("data", new ExternalDataItem(JsonConvert.SerializeObject(child_orders_ids),true), PluginContext.Operations.GetOrderById(parent_order.Id), CredentialsHelper.GetCredentials());

                command_handle_result.success = true;
                // The returned order is the parent as it was last read, which is inside the loop,
                // or before it when the child had no items.
                command_handle_result.data = OrderConverter.ConvertToOrder(parent_order);
                return command_handle_result;
            }
            catch (EntityAlreadyInUseException)
            {
                // This is reached when any step above throws EntityAlreadyInUseException,
                // including after some changes were already made.
                _logger.Error("Order was blocked");
                command_handle_result.success = false;
                command_handle_result.description = $"CrmId: {crmId}. Order was blocked";
                command_handle_result.data =new {errorCode = PluginErrorCodes.ORDER_BLOCKED};
                command_handle_result.errorCode = PluginErrorCodes.ORDER_BLOCKED;
                // The error message is shown in the front UI in addition to the response.
                PluginContext.Operations.AddErrorMessage("JaltarioTips - заказ заблокирован. Необходимо выйти из заказа.", "JaltarioTips");
                return command_handle_result;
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
