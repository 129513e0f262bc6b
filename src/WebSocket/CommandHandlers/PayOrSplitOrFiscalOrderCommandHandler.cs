/*
 * Handles a WebSocket request that pays an order, splits chosen items into a new order, or prints
 * a fiscal receipt, with the plugin method choosing the path. The request is checked in stages
 * against the order's status and sums, and each failure returns a coded error. A split moves the
 * items into a child order and links the two orders through "data" and "parent" external data.
 * Payment then runs either across parts split between cash registers or as a single external
 * payment. When a child order is paid, the parent is closed if it is empty and all its children
 * are closed.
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
using Brarovo.Front.Api.MiriZo.Properties;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    /// <summary>
    /// Обработчик событий WebSocket, связанных с оплатой/фискализацией/разделением заказа
    /// </summary>
    public class PayOrSplitOrFiscalOrderCommandHandler : BaseWebSocketCommandHandler
    {
        /// <summary>
        /// A single static logger is shared by every handler instance. Order-level entries go
        /// through InfoOrder and ErrorOrder.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("PayOrSplitOrFiscalOrderCommandHandler");

        /// <summary>
        /// Prefixes every error description this handler returns, so the caller can tell which
        /// instance answered.
        /// </summary>
        private readonly string crmId;

        /// <summary>
        /// Экземпляр класса, который управляет сессиями резервирования заказов
        /// </summary>
        private readonly OrdersSessionsManager ordersSessionsManager;

        /// <param name="ordersSessionsManager">Экземпляр класса, который управляет сессиями резервирования заказов</param>
        /// <param name="crmId"></param>
        public PayOrSplitOrFiscalOrderCommandHandler(OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.ordersSessionsManager = ordersSessionsManager;
            this.crmId = crmId;
        }

        /// <summary>
        /// Every path returns a result rather than throwing. Validation errors return success =
        /// false with matching description, data.errorCode and errorCode. Any exception not caught
        /// on the way lands in the outer catch as UNKNOWN_ERROR.
        /// </summary>
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                _logger.Info($"Operation: {request.pluginMethod}");

                // Starts as success. Each failure branch changes all four fields on this object
                // before returning it.
                var response = new CommandHandleResult {success = true};

                // A null request.data, or a failed conversion, ends in the outer catch as
                // UNKNOWN_ERROR.
                var payment_request = request.data.ToObject<PaymentRequest>();
                // Rejected before any order session is touched, so no unblock is needed on this
                // path.
                if (payment_request == null)
                {
                    response.success = false;
                    response.description = $"CrmId: {crmId}. Invalid input data";
                    response.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    response.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return response;
                }

                // An empty Guid counts as a missing orderId.
                if (payment_request.orderId == Guid.Empty)
                {
                    response.success = false;
                    response.description = $"CrmId: {crmId}. OrderId is not provided";
                    response.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    response.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return response;
                }

                // Uses the session's operation service for this order if one exists, and otherwise
                // the shared service. Writes go through this value, while reads still go through
                // PluginContext.Operations.
                var operations = ordersSessionsManager.GetOrderSession(payment_request.orderId) ?? PluginContext.Operations;
                // From this point the finally block unblocks payment_request.orderId on every
                // exit, including early returns and exceptions.
                try
                {
                    // PAY_ORDER must not carry items. Item-level payment goes through the split
                    // path instead.
                    if (request.pluginMethod == PluginMethods.PAY_ORDER && payment_request.items != null)
                    {
                        response.success = false;
                        response.description = $"CrmId: {crmId}. Invalid request format, use partiallyPayOrder";
                        response.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                        response.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                        return response;
                    }

                    var order_id = payment_request.orderId;
                    // The payment type is matched by name against the configured setting. If the
                    // setting names no existing type, nothing can be paid.
                    var payment_type = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(
                        a => a.Name == Settings.Default.payment_type);
                    var drasarenPurchaseId = payment_request.drasarenPurchaseId;

                    if (payment_type == null)
                    {
                        response.success = false;
                        response.description = $"CrmId: {crmId}. Invalid plugin settings";
                        response.data = new { errorCode = PluginErrorCodes.PAYMENT_TYPE_NOT_SUPPORTED };
                        response.errorCode = PluginErrorCodes.PAYMENT_TYPE_NOT_SUPPORTED;

                        // Besides the coded response, each business failure also reports a message
                        // through AddErrorMessage.
                        PluginContext.Operations.AddErrorMessage(
                            "JaltarioTips - ошибка оплаты. Неправильные настройки плагина, перепроверьте тип оплаты", "JaltarioTips");

                        return response;
                    }

                    // TryGetOrderById returns null for an unknown id here, which becomes
                    // ORDER_NOT_FOUND. Later calls use GetOrderById on ids already known to exist.
                    var order = PluginContext.Operations.TryGetOrderById(order_id);

                    if (order == null)
                    {
                        response.success = false;
                        response.description = $"CrmId: {crmId}. Order not found";
                        response.data = new { errorCode = PluginErrorCodes.ORDER_NOT_FOUND };
                        response.errorCode = PluginErrorCodes.ORDER_NOT_FOUND;

                        PluginContext.Operations.AddErrorMessage($"JaltarioTips - ошибка оплаты. Заказ с Id #{order_id} не найден", "JaltarioTips");

                        return response;
                    }

                    // amount is in minor units and is divided by 100 wherever it is compared with
                    // order sums.
                    _logger.InfoOrder($"{request.pluginMethod} on sum {payment_request.amount}", order);

                    // A discounted order, where ResultSum differs from FullSum, can only be paid
                    // in full. Example: FullSum 1000, ResultSum 900, amount 50000 gives 500 < 900,
                    // so the request is rejected. An amount of 0 skips this check and the next
                    // one.
                    if (payment_request.amount > 0 && order.ResultSum != order.FullSum &&
                        payment_request.amount / 100.0m < order.ResultSum)
                    {
                        response.success = false;
                        response.description = $"CrmId: {crmId}. Partial payment for discounted order is not allowed";
                        response.data = new { errorCode = PluginErrorCodes.DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED };
                        response.errorCode = PluginErrorCodes.DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED;

                        PluginContext.Operations.AddErrorMessage(
                            $"JaltarioTips - ошибка оплаты. Заказ #{order.Number}. Частичная оплата для заказа со скидкой не поддерживается", "JaltarioTips");

                        return response;
                    }

                    // Without items, the amount must equal exactly what is still unpaid. Example:
                    // ResultSum 900 and ProcessedPaymentsSum 300 accept only amount 60000. Any
                    // other value fails here.
                    if (payment_request.amount > 0 &&
                        payment_request.amount / 100.0m != order.ResultSum - order.ProcessedPaymentsSum &&
                        payment_request.items == null)
                    {
                        response.success = false;
                        response.description = $"CrmId: {crmId}. Partial payment without specifying items is not supported";
                        response.data = new { errorCode = PluginErrorCodes.PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY };
                        response.errorCode = PluginErrorCodes.PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY;

                        PluginContext.Operations.AddErrorMessage(
                            $"JaltarioTips - ошибка оплаты. Заказ #{order.Number}. Частичная оплата без указаний позиций не поддерживается", "JaltarioTips");

                        return response;
                    }

                    // A split cannot proceed while a bill is printed. The bill is cancelled first
                    // and the order reloaded, so the status checks below see its new state.
                    if (order.Status == OrderStatus.Bill && request.pluginMethod == PluginMethods.SPLIT_ORDER)
                    {
                        operations.CancelBill(order, CredentialsHelper.GetCredentials());
                        order = PluginContext.Operations.GetOrderById(order.Id);
                    }

                    // A repeated request for an order that is already closed is recognised by its
                    // request id or drasarenPurchaseId. It then returns success with the order instead
                    // of ORDER_ALREADY_CLOSED.
                    if (order.Status == OrderStatus.Closed)
                    {
                        // A match means the earlier call with this request already paid and closed
                        // the order. The current order is returned as success.
                        if (PaymentDataHelper.Find(order, payment_type, request.id, drasarenPurchaseId) != null)
                        {
                            _logger.Info("Skip. Repeat request - payment with the same request id or drasarenPurchaseId already exists");
                            response.data = new { orders = new List<Models.Order> {OrderConverter.ConvertToOrder(order)} };
                            return response;
                        }

                        response.success = false;
                        response.description = $"CrmId: {crmId}. Order is already closed";
                        response.data = new { errorCode = PluginErrorCodes.ORDER_CLOSED };
                        response.errorCode = PluginErrorCodes.ORDER_CLOSED;

                        PluginContext.Operations.AddErrorMessage($"JaltarioTips - ошибка оплаты. Заказ #{order.Number} уже закрыт", "JaltarioTips");
                        return response;
                    }

                    if (order.Status == OrderStatus.Deleted)
                    {
                        response.success = false;
                        response.description = $"CrmId: {crmId}. Order is already deleted";
                        response.data = new { errorCode = PluginErrorCodes.ORDER_DELETED };
                        response.errorCode = PluginErrorCodes.ORDER_DELETED;

                        PluginContext.Operations.AddErrorMessage($"JaltarioTips - ошибка оплаты. Заказ #{order.Number} уже удален", "JaltarioTips");
                        return response;
                    }

                    // Placeholder result for requests that pass validation but enter neither the
                    // split nor the payment branch, for example amount 0 on SPLIT_ORDER.
                    response.data = new object();

                    // Set only when the split branch moves at least one item. It later redirects
                    // payment to the new order.
                    IOrder splitted_order = null;

                    // The split runs only for SPLIT_ORDER with items and an amount no larger than
                    // ResultSum. Otherwise control falls through to payment on the original order.
                    if (request.pluginMethod == PluginMethods.SPLIT_ORDER &&
                        payment_request.amount / 100.0m <= order.ResultSum &&
                        payment_request.items != null)
                    {
                        _logger.InfoOrder("splitOrder", order);

                        decimal sum = 0;
                        // This first pass only checks items and totals, so a bad item or sum is
                        // rejected before any item is split or moved.
                        foreach (var request_item in payment_request.items)
                        {
                            // Cast throws if an item is not an IOrderCookingItem, and that
                            // exception ends in the outer catch as UNKNOWN_ERROR.
                            var item = order.Items.Cast<IOrderCookingItem>().FirstOrDefault(x => x.Id == request_item.id);
                            if (item == null)
                            {
                                response.success = false;
                                response.description = $"CrmId: {crmId}. Item with id {request_item.id} not found";
                                response.data = new { errorCode = PluginErrorCodes.PAYMENT_ERROR };
                                response.errorCode = PluginErrorCodes.PAYMENT_ERROR;

                                PluginContext.Operations.AddErrorMessage($"JaltarioTips - ошибка оплаты. Заказ #{order.Number}. Позиция {request_item.id} не найдена", "JaltarioTips");
                                return response;
                            }

                            // Asking for more than the order holds is rejected. An equal quantity
                            // is allowed and later moves the whole item.
                            if (item.Amount < request_item.quantity)
                            {
                                response.success = false;
                                response.description = $"CrmId: {crmId}. Invalid item quantity {request_item.id}. Order has {item.Amount}";
                                response.data = new { errorCode = PluginErrorCodes.PAYMENT_ERROR };
                                response.errorCode = PluginErrorCodes.PAYMENT_ERROR;

                                PluginContext.Operations.AddErrorMessage($"JaltarioTips - ошибка оплаты. Заказ #{order.Number}. Неверное количество позиции {request_item.id}. В заказе есть {item.Amount}", "JaltarioTips");
                                return response;
                            }

                            // The price comes from IOrderProductItem. An item that is not a
                            // product item adds 0. Example: quantity 2 at price 150 adds 300.
                            sum += (request_item.quantity * (item as IOrderProductItem)?.Price) ?? 0;
                        }

                        // The comparison is exact. Example: items totalling 300 need amount
                        // exactly 30000.
                        if (sum != payment_request.amount / 100.0m)
                        {
                            response.success = false;
                            response.description = $"CrmId: {crmId}. Sum of items does not match the amount to pay";
                            response.data = new { errorCode = PluginErrorCodes.PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY };
                            response.errorCode = PluginErrorCodes.PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY;

                            PluginContext.Operations.AddErrorMessage(
                                "JaltarioTips - ошибка оплаты. Сумма по позициям не сходится", "JaltarioTips");

                            return response;
                        }

                        // Second pass, the one that changes the order. Each requested item is
                        // split off if it is only partly taken, or moved whole otherwise, into the
                        // same new order.
                        foreach (var request_item in payment_request.items)
                        {
                            var item = order.Items.Cast<IOrderCookingItem>().FirstOrDefault(x => x.Id == request_item.id);
                            // A partial quantity is first split into its own item, and that new
                            // item is moved instead of the original.
                            if (request_item != null && request_item.quantity < item.Amount)
                            {
                                // The split is done under the order waiter's credentials. The
                                // other operations use the default credentials.
                                var new_item = operations.SplitOrderCookingItem(request_item.quantity,
                                    PluginContext.Operations.GetOrderById(order.Id), item,
                                    CredentialsHelper.GetCredentials(order.Waiter));
                                // The target order is created lazily, once per request, with the
                                // source order's guest names, tables and waiter. This lets moved
                                // items be placed by guest name.
                                if (splitted_order == null)
                                {
                                    splitted_order = OrderConverter.CreateOrder(new List<CreateItem>(),
                                        order.Guests.Select(x => x.Name).ToList(), order.Tables.ToList(), order.Waiter);
                                }

                                // Records which original item the split piece came from, before
                                // the piece leaves this order.
                                SaveNewItemId(new_item.Id, item.Id, order, operations);

                                // Reloads the order after the split and looks the new item up in
                                // the fresh copy, because the object returned by the split is not
                                // the one used for the move.
                                order = PluginContext.Operations.GetOrderById(order.Id);
                                new_item = order.Items.Cast<IOrderCookingItem>().FirstOrDefault(x => x.Id == new_item.Id);
                                // The moved item goes to the guest in the new order whose name
                                // matches its original guest. If none matches, FirstOrDefault
                                // passes null.
                                operations.MoveOrderItemToAnotherOrder(new_item,
                                    PluginContext.Operations.GetOrderById(order.Id),
                                    splitted_order.Guests.FirstOrDefault(x => x.Name == item.Guest?.Name),
                                    PluginContext.Operations.GetOrderById(splitted_order.Id),
                                    CredentialsHelper.GetCredentials());
                            }
                            else if (request_item != null)
                            {
                                // Whole items are moved directly. They still create the target
                                // order if this is the first moved item.
                                if (splitted_order == null)
                                {
                                    splitted_order = OrderConverter.CreateOrder(new List<CreateItem>(),
                                        order.Guests.Select(x => x.Name).ToList(), order.Tables.ToList(), order.Waiter);
                                }

                                operations.MoveOrderItemToAnotherOrder(item,
                                    PluginContext.Operations.GetOrderById(order.Id),
                                    splitted_order.Guests.FirstOrDefault(x => x.Name == item.Guest?.Name),
                                    PluginContext.Operations.GetOrderById(splitted_order.Id),
                                    CredentialsHelper.GetCredentials());
                            }
                        }
                    }

                    // Links the orders both ways. The source order's "data" holds a JSON list of
                    // its child ids, and the child's "parent" holds the source id.
                    // CheckAndCloseParentOrder and SaveNewItemId follow these links.
                    if (splitted_order != null)
                    {
                        var pluginOrderSplits = PluginContext.Operations.TryGetOrderExternalDataByKey(
                            PluginContext.Operations.GetOrderById(order.Id), "data");
                        // A missing "data" value starts a new list, so repeated splits of the same
                        // order add to one list. Example: [A] becomes [A, B].
                        var split_orders =
                            pluginOrderSplits == null ? new List<Guid>() : JsonConvert.DeserializeObject<List<Guid>>(pluginOrderSplits);
                        split_orders.Add(splitted_order.Id);

                        operations.AddOrderExternalData("data", new ExternalDataItem(JsonConvert.SerializeObject(split_orders), true), PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                        operations.AddOrderExternalData("parent", new ExternalDataItem(order_id.ToString(), true), PluginContext.Operations.GetOrderById(splitted_order.Id), CredentialsHelper.GetCredentials());

                        // From here payment targets the child order. payment_request.orderId still
                        // holds the original id and is used for the final response.
                        order = PluginContext.Operations.GetOrderById(splitted_order.Id);
                        order_id = splitted_order.Id;
                    }

                    // PAY_ORDER sets payNewOrder, which both marks the added payment and makes the
                    // order be paid once fully covered.
                    if (request.pluginMethod == PluginMethods.PAY_ORDER)
                    {
                        _logger.Info("payNewOrder = true");
                        payment_request.payNewOrder = true;
                    }

                    if (request.pluginMethod == PluginMethods.PRINT_FISCAL_RECEIPT)
                    {
                        _logger.Info("printFiscalReceipt = true");
                        payment_request.printFiscalReceipt = true;
                        // The amount sent is replaced by the unpaid remainder of all payments, in
                        // minor units, with the cast dropping any fraction. Example: ResultSum 900
                        // with payments of 300 gives 60000.
                        payment_request.amount = (int)((order.ResultSum - order.Payments.Sum(a => a.Sum)) * 100);
                    }

                    // Nothing is paid unless the amount is positive and one of the three flags is
                    // set. SPLIT_ORDER alone only moves items.
                    if (payment_request != null && payment_request.amount > 0 &&
                        (payment_request?.printFiscalReceiptAfterSplit == true ||
                        payment_request?.payNewOrder == true ||
                        payment_request?.printFiscalReceipt == true))
                    {
                        _logger.InfoOrder("Check for split", order);

                        // Asks whether the order must be split between cash registers first. The
                        // Required case pays each part separately and returns from inside this
                        // block.
                        var check_split_result = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);

                        if (check_split_result.CheckSplitRequiredResult == CheckSplitRequiredResult.Required)
                        {
                            _logger.InfoOrder("CheckSplitRequired", order);

                            // Splits the current target order, which is the child after an item
                            // split. The loop then spreads the requested amount over the parts in
                            // order.
                            var orders = operations.SplitOrderBetweenCashRegisters(
                                PluginContext.Operations.GetOrderById(order_id),
                                CredentialsHelper.GetCredentials());
                            var response_orders = new List<Models.Order>();
                            foreach (var split_part_order in orders)
                            {
                                // Re-checked per part to get that part's point of sale for the
                                // payment data and the converted order.
                                check_split_result =
                                    PluginContext.Operations.NeedToSplitOrderBeforePayment(
                                        PluginContext.Operations.GetOrderById(split_part_order.Id));
                                // Each part takes the smaller of what is left of the request and
                                // what the part still owes. Example: amount 100000 against parts
                                // owing 600 and 400 pays 600, then 400.
                                var sum = Math.Min(payment_request.amount / 100.0m,
                                    split_part_order.ResultSum - split_part_order.Payments.Sum(a => a.Sum));
                                _logger.Info($"AddExternalPaymentItem {sum}");
                                // A part that gets 0 is not paid, but it is still reported and
                                // still checked for full payment below.
                                if (sum == 0)
                                {
                                    _logger.Info("Sum is 0, continue");
                                }
                                else
                                {
                                    // The custom data carries the request id and
                                    // drasarenPurchaseId, the same values the closed-order repeat
                                    // check passes to PaymentDataHelper.Find.
                                    operations.AddExternalPaymentItem(sum, payment_request?.payNewOrder ?? false,
                                        new CardPaymentItemAdditionalData(null,
                                            JsonConvert.SerializeObject(
                                                PaymentDataHelper.Create(request.id, check_split_result?.PointOfSale?.Name,
                                                    drasarenPurchaseId))),
                                        null, PluginContext.Operations.GetPaymentTypes().FirstOrDefault(a =>
                                            a.Name ==
                                            Settings.Default.payment_type),
                                        PluginContext.Operations.GetOrderById(split_part_order.Id),
                                        CredentialsHelper.GetCredentials());
                                }

                                // Reduces the remaining request amount. Example: 100000 minus 600
                                // × 100 leaves 40000 for the next part.
                                payment_request.amount -= (int) (sum * 100);
                                var new_order = PluginContext.Operations.GetOrderById(split_part_order.Id);
                                response_orders.Add(OrderConverter.ConvertToOrder(
                                    PluginContext.Operations.GetOrderById(split_part_order.Id),
                                    check_split_result.PointOfSale));
                                // A part is fiscalized and paid only once its payments cover its
                                // ResultSum. Otherwise it is logged and skipped.
                                if (new_order.Payments.Sum(a => a.Sum) >= new_order.ResultSum)
                                {
                                    if (payment_request.printFiscalReceiptAfterSplit || payment_request.printFiscalReceipt)
                                    {
                                        // Skips printing if the part was already fiscalized before
                                        // payment. It is reloaded afterwards so PayOrder sees the
                                        // current state.
                                        if (new_order.IsFiscalizedBeforePayment)
                                        {
                                            _logger.Info("Order already fiscalized");
                                        }
                                        else
                                        {
                                            operations.PrintFiscalChequeBeforePaymentOrder(new_order, true, CredentialsHelper.GetCredentials());
                                        }

                                        new_order = PluginContext.Operations.GetOrderById(new_order.Id);
                                    }

                                    if (payment_request.payNewOrder)
                                    {
                                        _logger.InfoOrder("payOrder", new_order);
                                        try
                                        {
                                            // A failure on one part returns at once. Parts already
                                            // paid in earlier iterations stay paid.
                                            operations.PayOrder(new_order, true, CredentialsHelper.GetCredentials());
                                        }
                                        catch (EntityAlreadyInUseException e)
                                        {
                                            _logger.ErrorOrder("EntityAlreadyInUseException", new_order, e);
                                            response.success = false;
                                            response.description = $"CrmId: {crmId}. Order was blocked";
                                            response.data = new { errorCode = PluginErrorCodes.ORDER_BLOCKED };
                                            response.errorCode = PluginErrorCodes.ORDER_BLOCKED;

                                            PluginContext.Operations.AddErrorMessage(
                                                "JaltarioTips - заказ заблокирован. Необходимо выйти из заказа.", "JaltarioTips");

                                            // Even when the part is blocked, the parent order may
                                            // still be closeable, so that check runs before the
                                            // error is returned.
                                            CheckAndCloseParentOrder(
                                                PluginContext.Operations.GetOrderById(new_order.Id), operations);
                                            return response;
                                        }
                                        catch (PaymentActionFailedException e)
                                        {
                                            _logger.ErrorOrder("PaymentActionFailedException", new_order, e);
                                            response.success = false;
                                            response.description = $"CrmId: {crmId}. {e.Message} {e.Details} {e.Reason}";
                                            response.data = new { errorCode = PluginErrorCodes.PAYMENT_ERROR };
                                            response.errorCode = PluginErrorCodes.PAYMENT_ERROR;

                                            PluginContext.Operations.AddErrorMessage(
                                                $"JaltarioTips - ошибка оплаты. {e.Message}", "JaltarioTips");

                                            return response;
                                        }
                                        catch (Exception e)
                                        {
                                            _logger.ErrorOrder("Error on payOrder", new_order, e);
                                            response.success = false;
                                            response.description = $"CrmId: {crmId}. {e.Message}";
                                            response.data = new { errorCode = PluginErrorCodes.PAYMENT_ERROR };
                                            response.errorCode = PluginErrorCodes.PAYMENT_ERROR;

                                            PluginContext.Operations.AddErrorMessage(
                                                $"JaltarioTips - ошибка оплаты. {e.Message}", "JaltarioTips");

                                            return response;
                                        }

                                        CheckAndCloseParentOrder(
                                            PluginContext.Operations.GetOrderById(new_order.Id), operations);
                                    }
                                    else
                                    {
                                        // Without payNewOrder the payment stays on the part for
                                        // manual completion, and a notification reports it as
                                        // paid.
                                        _logger.Info("PayOrder Manually");
                                        PluginContext.Operations.AddNotificationMessage(
                                            $"JaltarioTips - Заказ #{new_order.Number} - Оплачен", "JaltarioTips");
                                    }
                                }
                                else
                                {
                                    _logger.Info(
                                        $"Skip PayOrder. Payments.Sum(a => a.Sum): {new_order.Payments.Sum(a => a.Sum)}");
                                }
                            }

                            // The response shape depends on the method. printFiscalReceipt lists
                            // each part as printed, and the other methods return every part as
                            // converted after its payment.
                            response.success = true;
                            switch (request.pluginMethod)
                            {
                                case PluginMethods.PRINT_FISCAL_RECEIPT:
                                    response.data = new
                                    {
                                        orderId = payment_request.orderId,
                                        childOrders = orders.Select(x => new { orderId = x.Id, isFiscalReceiptPrinted = true })
                                    };
                                    break;
                                case PluginMethods.PAY_ORDER:
                                    response.data = new { childOrdersData = response_orders };
                                    break;
                                case PluginMethods.SPLIT_ORDER:
                                    response.data = new { childOrdersData = response_orders };
                                    break;
                            }

                            return response;
                        }

                        // Single-order payment, used when no split between cash registers is
                        // required.
                        var payment_sum = payment_request.amount / 100.0m;
                        _logger.InfoOrder("SplitNotRequired", order);
                        _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                        _logger.Info($"Check for payment with type {payment_type.Id} and amount {payment_request.amount}");
                        // A payment of the configured type with exactly the requested sum is taken
                        // as already added, so nothing is deleted or added again.
                        var payment_item =
                            order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id);

                        if (payment_item != null && payment_item.Sum == payment_sum)
                        {
                            _logger.Info(
                                $"ExternalPaymentItem with status '{payment_item.Status}' on sum {payment_sum} exists");
                            _logger.Info(
                                $"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                        }
                        else
                        {
                            // Otherwise every unprocessed payment on the order is deleted before
                            // adding. A failed delete is logged and the loop continues.
                            var unprocessed_payments =
                                order.Payments.Where(a => a.Status == PaymentStatus.Unprocessed);
                            foreach (var unprocessed_payment in unprocessed_payments)
                            {
                                try
                                {
                                    _logger.Info($"DeletePayment: {unprocessed_payment.Type.Name}");
                                    PluginContext.Operations.DeletePaymentItem(unprocessed_payment,
                                        PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                                }
                                catch (Exception e)
                                {
                                    _logger.Error("Error on delete payment item", e);
                                }
                            }

                            // Reloaded so the sum check counts only payments left after the
                            // deletions.
                            order = PluginContext.Operations.GetOrderById(order.Id);
                            // The new payment is added only if it fits. Example: ResultSum 900
                            // with 300 paid accepts up to 600.
                            if (order.Payments.Sum(a => a.Sum) + payment_sum <= order.ResultSum)
                            {
                                _logger.Info($"AddExternalPaymentItem on sum: {payment_sum}");
                                // check_split_result here is the result for the whole order, taken
                                // before the split decision, and supplies the point-of-sale name.
                                operations.AddExternalPaymentItem(payment_sum, payment_request?.payNewOrder ?? false,
                                    new CardPaymentItemAdditionalData(null,
                                        JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_split_result?.PointOfSale?.Name, drasarenPurchaseId))),
                                    null, PluginContext.Operations.GetPaymentTypes()
                                        .FirstOrDefault(a => a.Name == Settings.Default.payment_type),
                                    PluginContext.Operations.GetOrderById(order_id), CredentialsHelper.GetCredentials());
                                // Uses the totals read before the add, so a payment that leaves
                                // part of the sum unpaid raises a partial-payment notification.
                                if (order.Payments.Sum(a => a.Sum) + payment_sum < order.ResultSum)
                                {
                                    PluginContext.Operations.AddNotificationMessage(
                                        $"JaltarioTips. Заказ #{order.Number}" +
                                        $" - Внесена частичная оплата {payment_sum} рублей", "JaltarioTips");
                                }
                            }
                            else
                            {
                                // The payment does not fit. This checks again for a payment of the
                                // configured type with the same sum still on the order.
                                var external_payment_item = order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id);
                                if (external_payment_item != null && external_payment_item.Sum == payment_sum)
                                {
                                    _logger.Info(
                                        $"ExternalPaymentItem with status '{external_payment_item.Status}' on sum {payment_sum} exists.");
                                    // An unprocessed match gets this request's id and
                                    // drasarenPurchaseId written into its custom data.
                                    if (external_payment_item.Status == PaymentStatus.Unprocessed)
                                    {
                                        _logger.Info("Change ExternalPaymentItemCustomData");
                                        operations.ChangePaymentItemCustomData(
                                            JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id, check_split_result?.PointOfSale?.Name, drasarenPurchaseId)),
                                            external_payment_item, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                                    }
                                    _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                }
                                else
                                {
                                    if (payment_request.amount > 0)
                                    {
                                        // If the order still owes something, the amount is simply
                                        // too large and the allowed maximum is reported. Example:
                                        // ResultSum 900, 300 paid, 700 sent gives SUM_IS_GREATER
                                        // with max 600. If nothing is owed, other payments already
                                        // cover the order.
                                        if ((order.ResultSum - order.Payments.Sum(a => a.Sum)) > 0)
                                        {
                                            response.success = false;
                                            response.description = $"CrmId: {crmId}. The sum received is greater than the order sum. Max available sum - " +
                                                                   $"{order.ResultSum - order.Payments.Sum(a => a.Sum)}";

                                            response.data = new { errorCode = PluginErrorCodes.SUM_IS_GREATER };
                                            response.errorCode = PluginErrorCodes.SUM_IS_GREATER;

                                            PluginContext.Operations.AddErrorMessage(
                                                $"JaltarioTips - ошибка оплаты. Заказ #{order.Number}. Полученная сумма больше суммы заказа", "JaltarioTips");

                                            return response;
                                        }
                                    }

                                    response.success = false;
                                    response.description = $"CrmId: {crmId}. Cannot add payment to order, there are already other payments in the order";
                                    response.data = new { errorCode = PluginErrorCodes.ORDER_HAS_ANOTHER_PAYMENTS };
                                    response.errorCode = PluginErrorCodes.ORDER_HAS_ANOTHER_PAYMENTS;

                                    PluginContext.Operations.AddErrorMessage(
                                        $"JaltarioTips - ошибка оплаты. Заказ #{order.Number}. В заказе уже есть другие оплаты", "JaltarioTips");

                                    return response;
                                }
                            }
                        }

                        // Reloaded by order_id, the child order after a split, to see the payment
                        // just added.
                        order = PluginContext.Operations.GetOrderById(order_id);
                        var payment =
                            order.Payments.FirstOrDefault(x => x.Type.Name == Settings.Default.payment_type);

                        _logger.Info("Check for sum");
                        // The order is fiscalized and paid only once its payments cover ResultSum.
                        // A partial payment leaves it open.
                        if (order.Payments.Sum(a => a.Sum) >= order.ResultSum)
                        {
                            if (payment_request.printFiscalReceiptAfterSplit || payment_request.printFiscalReceipt)
                            {
                                if (order.IsFiscalizedBeforePayment)
                                {
                                    _logger.Info("Order is already fiscalized");
                                }
                                else
                                {
                                    operations.PrintFiscalChequeBeforePaymentOrder(order, true, CredentialsHelper.GetCredentials());
                                }
                                order = PluginContext.Operations.GetOrderById(order.Id);
                            }

                            if (payment_request.payNewOrder)
                            {
                                _logger.InfoOrder("payOrder", order);
                                // Reloaded again right before PayOrder so the call gets the state
                                // after any fiscal print.
                                order = PluginContext.Operations.GetOrderById(order.Id);
                                try
                                {
                                    operations.PayOrder(order, true, CredentialsHelper.GetCredentials());
                                }
                                catch (EntityAlreadyInUseException e)
                                {
                                    _logger.ErrorOrder("EntityAlreadyInUseException", order, e);
                                    response.success = false;
                                    response.description = $"CrmId: {crmId}. Order was blocked";
                                    response.data = new { errorCode = PluginErrorCodes.ORDER_BLOCKED };
                                    response.errorCode = PluginErrorCodes.ORDER_BLOCKED;

                                    PluginContext.Operations.AddErrorMessage(
                                        "JaltarioTips - заказ заблокирован. Необходимо выйти из заказа.", "JaltarioTips");

                                    // As in the split path, a blocked order still triggers the
                                    // parent check before the error is returned.
                                    CheckAndCloseParentOrder(PluginContext.Operations.GetOrderById(order_id), operations);
                                    return response;
                                }
                                catch (PaymentActionFailedException e)
                                {
                                    _logger.ErrorOrder("PaymentActionFailedException", order, e);
                                    response.success = false;
                                    response.description = $"CrmId: {crmId}. {e.Message} {e.Details} {e.Reason}";
                                    response.data = new { errorCode = PluginErrorCodes.PAYMENT_ERROR };
                                    response.errorCode = PluginErrorCodes.PAYMENT_ERROR;

                                    PluginContext.Operations.AddErrorMessage(
                                        $"JaltarioTips - ошибка оплаты. {e.Message}", "JaltarioTips");

                                    CheckAndCloseParentOrder(PluginContext.Operations.GetOrderById(order_id), operations);
                                    return response;
                                }
                                catch (Exception e)
                                {
                                    _logger.ErrorOrder("Error on payOrder", order, e);
                                    response.success = false;
                                    response.description = $"CrmId: {crmId}. {e.Message}";
                                    response.data = new { errorCode = PluginErrorCodes.PAYMENT_ERROR };
                                    response.errorCode = PluginErrorCodes.PAYMENT_ERROR;

                                    PluginContext.Operations.AddErrorMessage(
                                        $"JaltarioTips - ошибка оплаты. {e.Message}", "JaltarioTips");

                                    return response;
                                }

                                // After a successful payment, the parent may now be closeable if
                                // this was its last open child.
                                CheckAndCloseParentOrder(PluginContext.Operations.GetOrderById(order_id), operations);
                            }
                            else
                            {
                                _logger.Info("PayOrder manually");
                            }
                        }
                        else
                        {
                            _logger.Info($"Skip PayOrder {order.Number}");
                        }

                        // The response describes the order from the request, not the split child.
                        order = PluginContext.Operations.GetOrderById(payment_request.orderId);
                        response.success = true;

                        switch (request.pluginMethod)
                        {
                            case PluginMethods.PRINT_FISCAL_RECEIPT:
                                response.data = new { orderId = payment_request.orderId, isFiscalReceiptPrinted = true };
                                break;
                            case PluginMethods.PAY_ORDER:
                                response.data = OrderConverter.ConvertToOrder(order);
                                break;
                            case PluginMethods.SPLIT_ORDER:
                                // For SPLIT_ORDER the original order is converted together with
                                // the id of the child created by this request, or null if none was
                                // created.
                                response.data = OrderConverter.ConvertToOrder(PluginContext.Operations.GetOrderById(payment_request.orderId),
                                    null, false, splitted_order?.Id);
                                break;
                        }
                        return response;
                    }

                    return response;
                }
                catch (EntityAlreadyInUseException e)
                {
                    // Catches a blocked order raised anywhere in the inner try, outside the
                    // PayOrder calls that handle it themselves.
                    _logger.Info(e.ToString());
                    response.success = false;
                    response.description = $"CrmId: {crmId}. Order was blocked";
                    response.data = new { errorCode = PluginErrorCodes.ORDER_BLOCKED };
                    response.errorCode = PluginErrorCodes.ORDER_BLOCKED;

                    PluginContext.Operations.AddErrorMessage(
                        "JaltarioTips - заказ заблокирован. Необходимо выйти из заказа.", "JaltarioTips");

                    return response;
                }
                catch (PaymentActionFailedException e)
                {
                    _logger.Error("PaymentActionFailedException", e);
                    response.success = false;
                    response.description = $"CrmId: {crmId}. {e.Message} {e.Details} {e.Reason}";
                    response.data = new { errorCode = PluginErrorCodes.PAYMENT_ERROR };
                    response.errorCode = PluginErrorCodes.PAYMENT_ERROR;

                    PluginContext.Operations.AddErrorMessage(
                        $"JaltarioTips - ошибка оплаты. {e.Message}", "JaltarioTips");

                    return response;
                }
                finally
                {
                    // Releases the order session reserved for this order id, whatever the outcome
                    // of the inner block.
                    ordersSessionsManager.UnblockOrder(payment_request.orderId);
                }
            }
            catch (Exception ex)
            {
                // needAnswer is set only on this catch-all result.
                _logger.Error("Error while handling", ex);

                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. {ex.Message}",
                    errorCode = PluginErrorCodes.UNKNOWN_ERROR,
                    data = new { errorCode = PluginErrorCodes.UNKNOWN_ERROR },
                    needAnswer = true
                };
            }
        }

        /// <summary>
        /// Stores the new-to-original item id mapping on the root of the split chain. It follows
        /// "parent" links upward until it reaches an order with none. Example: a split inside child
        /// C whose parent is P writes the key newId with value oldId on P.
        /// </summary>
        private void SaveNewItemId(Guid newId, Guid oldId, IOrder order, IOperationService os)
        {
            var parent = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "parent");
            if (parent == null)
            {
                // Keyed by the new item id, so each split piece gets its own entry on the root
                // order.
                os.AddOrderExternalData(newId.ToString(), new ExternalDataItem(oldId.ToString(), true), PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
            }
            else
            {
                SaveNewItemId(newId, oldId, PluginContext.Operations.GetOrderById(Guid.Parse(parent)), os);
            }
        }

        /// <summary>
        /// Closes a parent order once all of its items have been moved out and all of its children
        /// are closed. An order with no "parent" is left alone.
        /// </summary>
        private void CheckAndCloseParentOrder(IOrder order, IOperationService operations)
        {
            _logger.InfoOrder("Check parent order", order);
            var parent = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "parent");
            _logger.Info($"Parent order is is {parent}");
            if (!string.IsNullOrEmpty(parent))
            {
                var main_order = PluginContext.Operations.GetOrderById(Guid.Parse(parent));
                // ResultSum 0 means nothing is left to pay on the parent. A parent with a sum left
                // stays open.
                if (main_order.ResultSum == 0)
                {
                    var orders = PluginContext.Operations.TryGetOrderExternalDataByKey(main_order, "data");
                    _logger.Info($"Check all child orders: {orders}");
                    if (orders != null)
                    {
                        var order_ids = JsonConvert.DeserializeObject<List<Guid>>(orders);
                        // Stops at the first child that is not closed, so the parent is paid only
                        // after the last child closes.
                        foreach (var order_id in order_ids)
                        {
                            if (PluginContext.Operations.GetOrderById(order_id).Status != OrderStatus.Closed)
                            {
                                _logger.Info($"{order_id} State is {PluginContext.Operations.GetOrderById(order_id).Status}");
                                return;
                            }
                        }

                        _logger.Info("Close parent order");
                        // Pays the emptied parent, which closes it. Any exception here goes to the
                        // caller's handling.
                        operations.PayOrder(main_order, true, CredentialsHelper.GetCredentials());
                    }
                }
            }
        }
    }
}
