/*
 * Turns host orders into the Models.Order shape sent elsewhere, with every amount in hundredths,
 * and builds new orders from item lists. ConvertToOrder fills the order header and calls
 * GetOrderItems for the item rows. It then adds approved payments, calls itself for a parent order
 * named in external data, and merges in each child order listed under the "data" key.
 * GetOrderItems flattens product and compound items into rows, folding modifier amounts into their
 * owning row, and uses GetItemDiscounts and GetOrderItemParentId for each row. The static fields
 * below read host data once, so PluginContext.Operations must already work when the class is first
 * touched. CreateOrder adds guests, items and modifiers in one edit session and submits it.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.MiriZo.Extensions;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models;
using Brarovo.Front.Api.MiriZo.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;


namespace Brarovo.Front.Api.MiriZo.Helpers
{
    /// <summary>
    /// Holds no instance state; besides the logger, the only shared state is the host values cached
    /// in the static fields at type initialization, which every call then sees for the life of the
    /// process.
    /// </summary>
    public static class OrderConverter
    {
        /// <summary>
        /// Each log call below passes the calling method's name as its last argument, so entries
        /// can be traced to ConvertToOrder, GetOrderItems or CreateOrder.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(OrderConverter));
        
        /// <summary>
        /// These initializers run once, when the class is first used; an exception in any of them
        /// surfaces as a TypeInitializationException and leaves every member of the class unusable.
        /// The null-conditional makes organizationId null when no host restaurant is returned, and
        /// it is written into the result only when the include flag is set.
        /// </summary>
        private static readonly string organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
        private static readonly string crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
        private static readonly string terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();


        /// <summary>
        /// Returns one Models.Order holding the order's own rows plus the rows of every non-deleted
        /// child, with totals summed over them. include_order_id_and_org_id controls whether
        /// orderId and organizationId are filled, and the recursive call for the parent sets it to
        /// true. child_order_id is only turned into text, and pos is handed on to GetOrderItems for
        /// this order's rows and its children's rows.
        /// </summary>
        public static Models.Order ConvertToOrder(IOrder order, IPointOfSale pos = null, bool include_order_id_and_org_id = false, Guid? child_order_id = null)
        {
            IClient customer = order.CustomerIds.Select(x=>PluginContext.Operations.GetClientById(x)).FirstOrDefault(); //for v9


            // Matched by exact, case-sensitive name against the configured setting; the Id of this
            // one payment type splits payments into Drasaren ones and all others, both for this
            // order and for each child order.
            var payment_type = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(y => y.Name == Settings.Default.payment_type);

            // All money goes to kopecks through an int cast that truncates toward zero: 12.349
            // becomes 1234. waiterDrasarenCode is the text between the first and second underscore of
            // the waiter name, e.g. "Name_42_x" gives "42". createdAt is the open time with no
            // offset. isBillPrinted is true only in Bill status. tableNumber uses First(), so the
            // order must have a table.
            Models.Order res = new Models.Order
            {
                orderId = include_order_id_and_org_id ? order.Id.ToString() : null,
                organizationId = include_order_id_and_org_id ? organizationId : null,

                childOrderId = child_order_id?.ToString(), //добавлено для того, чтобы свести вместе данные по сформированным, но неоплаченным дочерним заказам и оригиналу. 

                orderParentId = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "parent"),

                orderNumber = order.Number.ToString(),
                createdAt = order.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                waiterId = order.Waiter?.Id.ToString(),
                waiterDrasarenCode = order.Waiter?.Name.Contains("_") == true ? order.Waiter.Name.Split('_')[1] : null,
                tableId = order.Tables.FirstOrDefault()?.Id.ToString(),
                tableNumber = order.Tables.First().Number,
                status = order.Status.ToString(),
                isBillPrinted = order.Status == OrderStatus.Bill,


                items = GetOrderItems(order, order.Items, pos),
                discounts = order.AppliedDiscounts.Select(x => new Models.Discount
                {
                    id = x.Discount.DiscountType.Name,
                    value = (int)-(x.DiscountSum * 100) // округление через конвертацию в инт наших копеек
                }).ToList(),

                appliedPayments = new List<AppliedPayment>(),
                totalAmount = (int)(order.FullSum * 100),  // округление через конвертацию в инт наших копеек
                discountTotalAmount = (int)(order.ResultSum * 100),  // округление через конвертацию в инт наших копеек
                fiscalReceiptBeforePaymentAllowed = order.Tables.FirstOrDefault().RestaurantSection.FiscalChequeBeforePaymentEnabled,
                isFiscalReceiptPrinted = order.IsFiscalizedBeforePayment,
            };

            // This reads the same "parent" key that filled orderParentId. Because the parent is
            // converted by this same method, a parent that has its own "parent" key is converted
            // in turn, nesting parentOrderData until an order with no such key is reached.
            string parent_id = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "parent");
            if (!string.IsNullOrEmpty(parent_id))
            {
                // Guid.Parse throws a FormatException if the stored text is not a Guid, and
                // nothing here catches it.
                IOrder parent_order = PluginContext.Operations.GetOrderById(Guid.Parse(parent_id));
                // The parent is converted with no point of sale and with its ids filled in; its
                // own children, if listed under its "data" key, are merged into that nested
                // result, not into res.
                res.parentOrderData = ConvertToOrder(parent_order, null, true);
            }
            
            // Only the first Approved payment of the configured type is looked at. Its
            // drasarenPurchaseId is read from JSON in CustomData, or in CardNumber when
            // CustomData is null.
            var applied_payment = order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id && x.Status == PaymentStatus.Approved);
            // With no approved payment of the configured type, no Drasaren entry is added, and
            // appliedPayments holds only the other approved payments.
            if (applied_payment != null)
            {
                string drasarenPurchaseId = null;
                // Any other kind of AdditionalData leaves drasarenPurchaseId null, but the payment
                // is still reported.
                if (applied_payment.AdditionalData is CardPaymentItemAdditionalData cadp)
                {
                    // CustomData is preferred; CardNumber is read only when CustomData is null.
                    string data = cadp.CustomData ?? cadp.CardNumber;

                    if (data != null)
                    {
                        // Text that is not valid JSON makes JsonConvert throw, which leaves
                        // ConvertToOrder unfinished; the JSON literal null yields a null object,
                        // which the null-conditional below turns into a null id.
                        PaymentData parsed_payment_data = JsonConvert.DeserializeObject<PaymentData>(data);
                        drasarenPurchaseId = parsed_payment_data?.drasarenPurchaseId;
                    }
                }

                // amount is the payment's own Sum, while paidItems lists every non-deleted row of
                // the order, copying five fields from each Item; ingredients, names and menu ids
                // are not carried into PaidItem.
                res.appliedPayments.Add(new AppliedPayment
                {
                    id = applied_payment.Id.ToString(),
                    amount = (int)(applied_payment.Sum * 100),  // округление через конвертацию в инт наших копеек
                    isDrasarenRestPayment= true,
                    paidOrderId = order.Id.ToString(),
                    drasarenPurchaseId = drasarenPurchaseId,
                    paidItems = GetOrderItems(order, order.Items).Select(x => new PaidItem {discountPrice = x.discountPrice, discountTotalPrice = x.discountTotalPrice, id = x.id, quantity = x.quantity,  parentItemId = x.parentItemId}).ToList()
                });
            }

            // Every other approved payment is reported as not Drasaren, keeping its prepay flag.
            foreach (var payment in order.Payments.Where(x => x.Type.Id != payment_type.Id && x.Status == PaymentStatus.Approved))
            {
                // These entries carry neither paidItems nor drasarenPurchaseId; only id, amount,
                // the order id and the prepay flag are set.
                res.appliedPayments.Add(new AppliedPayment
                {
                    id = payment.Id.ToString(),
                    amount = (int)(payment.Sum * 100),  // округление через конвертацию в инт наших копеек
                    isDrasarenRestPayment = false,
                    paidOrderId = order.Id.ToString(),
                    isPrepay = payment.IsPrepay
                });
            }

            // childOrders is always a list, empty when the order has no "data" key or every listed
            // child is deleted.
            res.childOrders = new List<ChildOrder>();
            // The "data" value is read as a JSON array of order Guids; when the key is absent the
            // whole child block is skipped.
            string child_ids = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "data");
            if (child_ids != null)
            {
                // Children are processed in the order they appear in the JSON array, which sets
                // the order of their rows in res.items and of their entries in childOrders.
                foreach (Guid child_id in JsonConvert.DeserializeObject<List<Guid>>(child_ids))
                {
                    // Each child is fetched from the host by id before its status is checked.
                    IOrder child_order = PluginContext.Operations.GetOrderById(child_id);
                    // The full child order is serialized for the log; ignoring reference loops
                    // keeps Newtonsoft from throwing on the order's cyclic object graph.
                    _logger.SignedInfo($"child_order:\r\n{JsonConvert.SerializeObject(child_order, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(ConvertToOrder));

                    // A deleted child adds nothing: no payment, no rows, no totals and no
                    // ChildOrder entry.
                    if (child_order.Status != OrderStatus.Deleted)
                    {
                        if (child_order.Payments.Any(x => x.Type.Id == payment_type.Id && x.Status == PaymentStatus.Approved))
                        {
                            // The same predicate as the Any() check above, so this lookup finds a
                            // payment and is not null here.
                            var child_applied_payment = child_order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id && x.Status == PaymentStatus.Approved);
                            string drasarenPurchaseId = null;
                            // Same purchase-id extraction as for the parent's own payment:
                            // CustomData first, CardNumber as fallback, JSON parse, null when
                            // absent.
                            if (child_applied_payment.AdditionalData is CardPaymentItemAdditionalData cadp)
                            {
                                string data = cadp.CustomData ?? cadp.CardNumber;

                                if (data != null)
                                {
                                    PaymentData parsed_payment_data = JsonConvert.DeserializeObject<PaymentData>(data);
                                    // A child payment whose data has no drasarenPurchaseId still
                                    // produces an entry, with a null id.
                                    drasarenPurchaseId = parsed_payment_data?.drasarenPurchaseId;
                                }
                            }

                            // A child's Drasaren payment reports the child's ResultSum as amount and
                            // the id of that approved payment.
                            res.appliedPayments.Add(new AppliedPayment
                            {
                                id = child_applied_payment.Id.ToString(),
                                amount = (int)(child_order.ResultSum * 100),  // округление через конвертацию в инт наших копеек
                                isDrasarenRestPayment = true,
                                paidOrderId = child_order.Id.ToString(),
                                drasarenPurchaseId = drasarenPurchaseId,
                                paidItems = GetOrderItems(child_order, child_order.Items).Select(x => new PaidItem { discountPrice = x.discountPrice, discountTotalPrice = x.discountTotalPrice, id = x.id, quantity = x.quantity, parentItemId = x.parentItemId }).ToList()
                            });
                        }

                        // res.items is the list returned by GetOrderItems for this order, so child
                        // rows are appended to it; each child row keeps the child's id in orderId,
                        // which keeps the rows apart after merging.
                        res.items.AddRange(GetOrderItems(child_order, child_order.Items, pos));
                        // Each order is truncated on its own before adding: parent FullSum 10.00
                        // gives 1000, child FullSum 5.555 gives 555, so totalAmount becomes 1555.
                        res.totalAmount = res.totalAmount + (int)(child_order.FullSum * 100);  // округление через конвертацию в инт наших копеек
                        // Same summing for the discounted total, so discountTotalAmount covers the
                        // parent plus every non-deleted child.
                        res.discountTotalAmount = res.discountTotalAmount + (int)(child_order.ResultSum * 100);  // округление через конвертацию в инт наших копеек

                        // unPaid is ResultSum minus ProcessedPaymentsSum, truncated: 12.00 minus
                        // 5.005 is 6.995, which gives 699.
                        res.childOrders.Add(new ChildOrder
                        {
                            orderId = child_order.Id,
                            orderNumber = child_order.Number.ToString(),
                            status = child_order.Status.ToString(),
                            fiscalReceiptBeforePaymentAllowed = child_order.Tables.FirstOrDefault().RestaurantSection.FiscalChequeBeforePaymentEnabled,
                            isFiscalReceiptPrinted = child_order.IsFiscalizedBeforePayment,
                            totalAmount = (int)(child_order.FullSum * 100),  // округление через конвертацию в инт наших копеек
                            discountTotalAmount = (int)(child_order.ResultSum * 100),  // округление через конвертацию в инт наших копеек
                            unPaid = (int)((child_order.ResultSum - child_order.ProcessedPaymentsSum) * 100),
                        });
                    }
                }
            }

            // The result holds the order's rows first, followed by each child's rows in JSON
            // order.
            return res;
        }

        /// <summary>
        /// Checks are made in order, so a delivery order is reported as "delivery" even if it is
        /// also marked as a banquet; anything that is neither is "table-order".
        /// </summary>
        static string GetOrderType(IOrder order) {
            if (order is IDeliveryOrder)
            {
                return "delivery";
            }
            if (order.IsBanquetOrder)
            {
                return "banquet";
            }
            return "table-order";
        }


        /// <summary>
        /// Resolves a row's parentItemId by following item-id links stored in external data. If the
        /// order has a "parent" key, the lookup restarts in the parent order with the same id, so
        /// links are read from the top of the order chain. Otherwise the value stored under the
        /// item id names another item, and the method follows that chain to its end. With A→"B",
        /// B→"C" and no entry for C, the call for C returns null, the call for B returns "C", and
        /// the call for A returns "C". An item with no entry gets null.
        /// </summary>
        static string GetOrderItemParentId(IOrder order, string id)
        {
            string parent_id = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "parent");

            if (string.IsNullOrEmpty(parent_id))
            {
                string code_item_id = PluginContext.Operations.TryGetOrderExternalDataByKey(order, id);

                if (string.IsNullOrEmpty(code_item_id))
                {
                    return null;
                }
                else
                {
                    // The ?? keeps the direct link when the linked item has no link of its own.
                    return GetOrderItemParentId(order, code_item_id) ?? code_item_id;
                }
            }
            // The original item id is looked up in the parent order's external data, not in this
            // order's.
            return GetOrderItemParentId(PluginContext.Operations.GetOrderById(Guid.Parse(parent_id)), id);
        }

        //так как в нашем заказе состав в идеале виден только ответственному, когда гости расчитываются то мы везде передаем общий состав заказа,вменяемых параметров для различия нет
        public static List<Item> GetOrderItems(IOrder order, IReadOnlyList<IOrderRootItem> items, IPointOfSale pos = null)
        {
            // Rows are added in the order of items; a compound item can add two rows, and deleted
            // items add none.
            List<Item> result = new List<Item>();
            
            foreach (var item in items)
            {
                if (!item.Deleted) {
                    // тут мы пишем все необходимые параметры свойств на примере количества

                    if (item is IOrderProductItem)
                    {
                        // Each product row takes its parentItemId from GetOrderItemParentId and
                        // its per-unit discounted price from ResultSum / Amount: ResultSum 9.99
                        // with Amount 3 gives 3.33, so discountPrice is 333.
                        var productItem = item as IOrderProductItem;
                        result.Add(new Item
                        {
                            id = productItem.Id.ToString(),
                            parentItemId = GetOrderItemParentId(order, item.Id.ToString()),
                            idInMenu = productItem.Product.Id.ToString(),
                            name = productItem.Product.Name,
                            totalPrice = (int)(productItem.Cost * 100),  // округление через конвертацию в инт наших копеек
                            quantity = productItem.Amount,
                            description = productItem.Product.Description,
                            price = (int)(productItem.Price * 100),  // округление через конвертацию в инт наших копеек
                            discountPrice = (int)((productItem.ResultSum / productItem.Amount) * 100),  // округление через конвертацию в инт наших копеек
                            discountTotalPrice = (int)(productItem.ResultSum * 100),  // округление через конвертацию в инт наших копеек
                            discounts = GetItemDiscounts(order, productItem),
                            ingredients = new List<Item>()
                        });


                        // Each assigned modifier becomes an ingredient of the row just added, and
                        // its amounts are also added into that row, so the row's totals include
                        // its modifiers.
                        foreach (var mdf in productItem.AssignedModifiers)
                        {
                            result.Last().ingredients.Add(new Item
                            {
                                id = mdf.Id.ToString(),
                                idInMenu = mdf.Product.Id.ToString(),
                                name = mdf.Product.Name,
                                totalPrice = (int)(mdf.Cost * 100),  // округление через конвертацию в инт наших копеек
                                quantity = mdf.Amount,
                                description = mdf.Product.Description,
                                price = (int)(mdf.Price * 100),  // округление через конвертацию в инт наших копеек
                                discountPrice = (int)((mdf.ResultSum / mdf.Amount) * 100),  // округление через конвертацию в инт наших копеек
                                discountTotalPrice = (int)(mdf.ResultSum * 100)  // округление через конвертацию в инт наших копеек
                            });

                            // Product Cost 5.00 (500) plus a modifier Cost 1.20 (120) makes
                            // totalPrice 620; discountPrice and discountTotalPrice grow the same
                            // way, using the modifier's own per-unit and total values.
                            result.Last().totalPrice += result.Last().ingredients.Last().totalPrice;
                            result.Last().discountPrice += result.Last().ingredients.Last().discountPrice;
                            result.Last().discountTotalPrice += result.Last().ingredients.Last().discountTotalPrice;

                        }

                        // price is recomputed from the summed total: 620 over quantity 2 gives
                        // 310, and over quantity 3 gives 206 after truncation. Without modifiers
                        // this replaces the host unit Price with Cost / Amount.
                        result.Last().price = (int)(result.Last().totalPrice / result.Last().quantity);
                        // Skips the compound branch and the log line for product items.
                        continue;
                    }


                    if (item is IOrderCompoundItem)
                    {
                        // A compound item yields up to two rows, one for each present component.
                        // Both rows take quantity from the compound's Amount and parentItemId from
                        // the compound's comment text, not from GetOrderItemParentId.
                        var compoundItem = item as IOrderCompoundItem;
                        if (compoundItem.PrimaryComponent != null)
                        {
                            result.Add(new Item
                            {
                                id = compoundItem.PrimaryComponent.Id.ToString(),
                                parentItemId = compoundItem.Comment?.Comment,
                                idInMenu = compoundItem.PrimaryComponent.Product.Id.ToString(),
                                name = compoundItem.PrimaryComponent.Product.Name,
                                totalPrice = (int)(compoundItem.PrimaryComponent.Cost * 100),  // округление через конвертацию в инт наших копеек
                                quantity = compoundItem.Amount,
                                description = compoundItem.PrimaryComponent.Product.Description,
                                price = (int)(compoundItem.PrimaryComponent.Price * 100),  // округление через конвертацию в инт наших копеек
                                discountPrice = (int)((compoundItem.PrimaryComponent.ResultSum / compoundItem.Amount) * 100),  // округление через конвертацию в инт наших копеек
                                discountTotalPrice = (int)(compoundItem.PrimaryComponent.ResultSum * 100),  // округление через конвертацию в инт наших копеек
                                discounts = GetItemDiscounts(order, compoundItem.PrimaryComponent),
                                ingredients = new List<Item>()
                            });
                            // price is recomputed from the summed totals only when the primary
                            // component had modifiers; otherwise the row keeps the component's
                            // host Price.
                            if (compoundItem.PrimaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var mdf in compoundItem.PrimaryComponent.Modifiers)
                                {
                                    result.Last().ingredients.Add(new Item
                                    {
                                        id = mdf.Id.ToString(),
                                        idInMenu = mdf.Product.Id.ToString(),
                                        name = mdf.Product.Name,
                                        totalPrice = (int)(mdf.Cost * 100),  // округление через конвертацию в инт наших копеек
                                        quantity = mdf.Amount,
                                        description = mdf.Product.Description,
                                        price = (int)(mdf.Price * 100),  // округление через конвертацию в инт наших копеек
                                        discountPrice = (int)((mdf.ResultSum / mdf.Amount) * 100),  // округление через конвертацию в инт наших копеек
                                        discountTotalPrice = (int)(mdf.ResultSum * 100)  // округление через конвертацию в инт наших копеек
                                });

                                    result.Last().totalPrice += result.Last().ingredients.Last().totalPrice;
                                    result.Last().discountPrice += result.Last().ingredients.Last().discountPrice;
                                    result.Last().discountTotalPrice += result.Last().ingredients.Last().discountTotalPrice;

                                }
                                // Same recomputation as for product rows: summed totalPrice
                                // divided by the compound's Amount, truncated.
                                result.Last().price = (int)(result.Last().totalPrice / result.Last().quantity);
                            }
                        }

                        // The secondary component's modifiers are folded in the same way, but its
                        // price is not recomputed until after the common modifiers below.
                        if (compoundItem.SecondaryComponent != null)
                        {
                            result.Add(new Item
                            {
                                id = compoundItem.SecondaryComponent.Id.ToString(),
                                idInMenu = compoundItem.SecondaryComponent.Product.Id.ToString(),
                                parentItemId = compoundItem.Comment?.Comment,
                                name = compoundItem.SecondaryComponent.Product.Name,
                                totalPrice = (int)(compoundItem.SecondaryComponent.Cost * 100),  // округление через конвертацию в инт наших копеек
                                quantity = compoundItem.Amount,
                                description = compoundItem.SecondaryComponent.Product.Description,
                                price = (int)(compoundItem.SecondaryComponent.Price * 100),  // округление через конвертацию в инт наших копеек
                                discountPrice = (int)((compoundItem.SecondaryComponent.ResultSum / compoundItem.Amount) * 100),  // округление через конвертацию в инт наших копеек
                                discountTotalPrice = (int)(compoundItem.SecondaryComponent.ResultSum * 100),  // округление через конвертацию в инт наших копеек
                                discounts = GetItemDiscounts(order, compoundItem.SecondaryComponent),
                                ingredients = new List<Item>()
                            });
                            if (compoundItem.SecondaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var mdf in compoundItem.SecondaryComponent.Modifiers)
                                {
                                    result.Last().ingredients.Add(new Item
                                    {
                                        id = mdf.Id.ToString(),
                                        idInMenu = mdf.Product.Id.ToString(),
                                        name = mdf.Product.Name,
                                        totalPrice = (int)(mdf.Cost * 100),  // округление через конвертацию в инт наших копеек
                                        quantity = mdf.Amount,
                                        description = mdf.Product.Description,
                                        price = (int)(mdf.Price * 100),  // округление через конвертацию в инт наших копеек
                                        discountPrice = (int)((mdf.ResultSum / mdf.Amount) * 100),  // округление через конвертацию в инт наших копеек
                                        discountTotalPrice = (int)(mdf.ResultSum * 100)  // округление через конвертацию в инт наших копеек
                                });

                                    result.Last().totalPrice += result.Last().ingredients.Last().totalPrice;
                                    result.Last().discountPrice += result.Last().ingredients.Last().discountPrice;
                                    result.Last().discountTotalPrice += result.Last().ingredients.Last().discountTotalPrice;
                                }
                            }
                        }

                        // Common modifiers attach to whichever row was added last: the secondary
                        // component's row when there is one, otherwise the primary's. Their
                        // amounts are added to that row only.
                        foreach (var mdf in compoundItem.CommonModifiers)
                        {
                            result.Last().ingredients.Add(new Item
                            {
                                id = mdf.Id.ToString(),
                                idInMenu = mdf.Product.Id.ToString(),
                                name = mdf.Product.Name,
                                totalPrice = (int)(mdf.Cost * 100),  // округление через конвертацию в инт наших копеек
                                quantity = mdf.Amount,
                                description = mdf.Product.Description,
                                price = (int)(mdf.Price * 100),  // округление через конвертацию в инт наших копеек
                                discountPrice = (int)((mdf.ResultSum / mdf.Amount) * 100),  // округление через конвертацию в инт наших копеек
                                discountTotalPrice = (int)(mdf.ResultSum * 100)  // округление через конвертацию в инт наших копеек
                            });

                            result.Last().totalPrice += result.Last().ingredients.Last().totalPrice;
                            result.Last().discountPrice += result.Last().ingredients.Last().discountPrice;
                            result.Last().discountTotalPrice += result.Last().ingredients.Last().discountTotalPrice;
                        }

                        // Recomputes price for that last row, so it now reflects its own modifiers
                        // plus the common ones.
                        result.Last().price = (int)(result.Last().totalPrice / result.Last().quantity);

                        continue;
                    }

                    // Items that are neither product nor compound are logged with their id and
                    // runtime type and produce no row.
                    _logger.SignedInfo($"{item.Id} {item.GetType().FullName}", nameof(GetOrderItems));
                }
            }

            // Every row, ingredients excepted, is stamped with the id of the order passed in; for
            // a child order this is the child's id.
            foreach (Item itm in result) {
                itm.orderId = order.Id;
            }

            return result;
        }

        /// <summary>
        /// Returns null when the component has no discount. Otherwise per-item discounts are
        /// reported as positive values with no id, and order-wide discounts are shared out by the
        /// component's share of FullSum, split evenly among them. The leftover in discount_sum is
        /// added to the last entry, so the values sum to (Cost − ResultSum) × 100. With Cost 10.00,
        /// ResultSum 8.00, one order-wide discount of 5.00 and FullSum 25.00: 5 × 10 / 25 / 1 × 100
        /// = 200, which leaves 0.
        /// </summary>
        private static List<Discount> GetItemDiscounts(IOrder order, IOrderCompoundItemComponent item)
        {
            if (item.ResultSum == item.Cost)
            {
                return null;
            }
            // тут мы пишем скидки к позиции попадающие непосредственно на позицию как раньше
            var res = new List<Discount>();

            // Starts as the component's whole discount in hundredths; each entry added below is
            // taken off it.
            int discount_sum = (int)((item.Cost - item.ResultSum) * 100);

            // Only discounts that carry a per-item breakdown are searched for this component's id.
            foreach (var discount in order.AppliedDiscounts.Where(   x => x.DiscountSumByOrderItemId != null))
            {
                if (discount.DiscountSumByOrderItemId.ContainsKey(item.Id))
                {
                    res.Add(new Discount
                    {
                        value = (int)(discount.DiscountSumByOrderItemId[item.Id] * 100)
                    });
                    discount_sum -= (int)(discount.DiscountSumByOrderItemId[item.Id] * 100);
                }
            }



            // Discounts with no per-item breakdown count as order-wide and are each applied to
            // this component pro rata.
            var orderDiscounts = order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId == null).ToList();

            foreach (var discount in orderDiscounts)
            {
                res.Add(new Discount
                {
                    id = discount.Discount.DiscountType.Name,
                    value = (int)(discount.DiscountSum * item.Cost / order.FullSum / orderDiscounts.Count() * 100)
                });

                // The truncated value is subtracted, so rounding loss stays in discount_sum for
                // the final adjustment.
                discount_sum -= res.Last().value;
            }

            if (discount_sum != 0)
            {
                // The leftover from truncation is added to the last entry; for example, 1 left
                // over turns a value of 199 into 200.
                res.Last().value += discount_sum;
            }
            return res;
        }

        /// <summary>
        /// Same split as the component overload, but every value is negative and per-item entries
        /// carry the discount type name. Cost 10.00 with ResultSum 7.00 starts discount_sum at 300.
        /// A per-item 1.00 gives −100 and leaves 200. One order-wide 5.00 with FullSum 25.00 gives
        /// −200, which adds back to 0. After the final adjustment the values sum to −(Cost −
        /// ResultSum) × 100.
        /// </summary>
        private static List<Discount> GetItemDiscounts(IOrder order, IOrderProductItem item)
        {
            if (item.ResultSum == item.Cost)
            {
                return null;
            }
            // тут мы пишем скидки к позиции попадающие непосредственно на позицию как раньше
            var res = new List<Discount>();

            // Positive total discount in hundredths; per-item entries are subtracted from it and
            // negative order-wide entries are added to it.
            int discount_sum = (int)((item.Cost - item.ResultSum) * 100);

            // Only discounts carrying a per-item breakdown that contains this item's id add an
            // entry here.
            foreach (var discount in order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId != null))
            {
                if (discount.DiscountSumByOrderItemId.ContainsKey(item.Id))
                {
                    res.Add(new Discount
                    {
                        id = discount.Discount.DiscountType.Name,
                        value = -(int)(discount.DiscountSumByOrderItemId[item.Id] * 100) // округление через конвертацию в инт наших копеек
                    });
                    // The positive amount is taken off discount_sum, even though the entry stores
                    // it negated.
                    discount_sum -= (int)(discount.DiscountSumByOrderItemId[item.Id] * 100);
                }
            }

            // Order-wide discounts are prorated by item Cost over order FullSum and divided by how
            // many such discounts there are.
            var orderDiscounts = order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId == null).ToList();

            foreach (var discount in orderDiscounts)
            {
                res.Add(new Discount
                {
                    id = discount.Discount.DiscountType.Name,
                    value = -(int)(discount.DiscountSum * item.Cost / order.FullSum / orderDiscounts.Count() * 100) // округление через конвертацию в инт наших копеек
                });

                // Adding the negative value reduces discount_sum by that entry's truncated amount.
                discount_sum += res.Last().value;
            }

            // Whatever is left in discount_sum after the loops is taken off the last entry.
            if (discount_sum != 0)
            {
                // With 1 left over, an entry of −199 becomes −200, bringing the sum to −300.
                res.Last().value -= discount_sum;
            }
            return res;
        }

        /// <summary>
        /// Builds a new order in one edit session and returns the host's view of it after
        /// submission, or null if any step throws. tables may be null and is passed straight to
        /// CreateOrder. Nothing reaches the host before SubmitChanges, so an exception while
        /// building leaves no partial order.
        /// </summary>
        public static IOrder CreateOrder(List<CreateItem> items, List<string> guests, List<ITable> tables = null, IUser waiter = null)
        {
            try
            {
                // Logs the raw inputs before any host call, so a failed creation can still be
                // matched to its request.
                _logger.SignedInfo($"Items: {JsonConvert.SerializeObject(items)}\r\nGuests:\r\n{JsonConvert.SerializeObject(guests)}", nameof(CreateOrder));

                // Every change below is staged in this session and applied together at submit.
                var session = PluginContext.Operations.CreateEditSession();

                var newOrder = session.CreateOrder(tables);
                

                // Holds the most recently added guest; every product item is attached to it, and
                // it stays null when guests is empty.
                var newGuest = null as Editors.Stubs.INewOrderGuestItemStub;
                
                foreach (var guest in guests)
                {
                    // A null guest name is replaced with "guest"; each string adds a separate
                    // guest to the new order.
                    newGuest = session.AddOrderGuest(guest ?? "guest", newOrder);
                }

                foreach (var item in items)
                {
                    _logger.SignedInfo($"Addint item {JsonConvert.SerializeObject(item)}", nameof(CreateOrder));

                    // Products are looked up by the id in each CreateItem.
                    var product = PluginContext.Operations.GetProductById(item.product_id);

                    // The returned item is kept so its modifiers can be attached to it.
                    var order_item = session.AddOrderProductItem(item.amount, product, newOrder, newGuest);

                    foreach (var modifier in item.modifiers)
                    {
                        var modifier_product = PluginContext.Operations.GetProductById(modifier.product_id);
                        // The modifier amount is truncated to int: 1.9 gives 1. It is attached to
                        // the product item just added, with null passed for the third argument.
                        session.AddOrderModifierItem((int)modifier.amount, modifier_product, null, newOrder, order_item);
                    }
                }

                // Submits with credentials built for waiter and pulls the created order out of the
                // result by its stub.
                return PluginContext.Operations.SubmitChanges(session, CredentialsHelper.GetCredentials(waiter)).Get(newOrder);
            }
            catch(Exception ex)
            {
                // Any exception, from lookup, session or submit, is logged with its details.
                _logger.SignedError("Error", ex, nameof(CreateOrder));
                // Callers get null for every failure and must check for it.
                return null;
            }
        }
    }
}
