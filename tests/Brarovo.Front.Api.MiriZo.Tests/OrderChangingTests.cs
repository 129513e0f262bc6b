/*
 * Drives the plug-in's order-changing requests (lock, unlock, pay, split, cancel split, fiscal
 * receipt) through PluginServices.Run and checks the orders the in-memory host ends up holding.
 * Each test gets a fresh host with the payment type named in the settings and one order at table
 * 1: one guest and two soups at 150.00 from the Kitchen point of sale, 300.00 in all. Request
 * amounts are in hundredths, so 30000 pays 300.00. A lock is kept by a continuous operation on
 * another thread, so its effects are polled for rather than checked at once.
 */
using System;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.MiriZo.Helpers;
using PaymentData = Brarovo.Front.Api.MiriZo.Models.PaymentData;
using Brarovo.Front.Api.MiriZo.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.MiriZo.Tests
{
    public class OrderChangingTests : IDisposable
    {
        private readonly PluginServices plugin = new PluginServices(host => host.AddPaymentType(Settings.Default.payment_type));
        private readonly Order order;
        private readonly ProductItem soup;

        public OrderChangingTests()
        {
            order = plugin.Host.AddOrder(plugin.Host.AddUser("Waiter"), plugin.Host.AddSection("Hall").AddTable(1));
            order.AddGuest("Anna");
            soup = order.AddProduct(plugin.Host.AddProduct("Soup", 150, new PointOfSale { Name = "Kitchen" }), 2);
        }

        public void Dispose()
        {
            // Releases any session a lockOrder left open before the plugin is disposed.
            plugin.OrdersSessionsManager.UnblockOrder(order.Id);
            plugin.Dispose();
        }

        [Fact]
        public void LockOrderHoldsTheOrderInAContinuousOperation()
        {
            var result = Lock(new { orderId = order.Id });

            Assert.True((bool)result["success"]);
            // Without a duration the lock lasts about 300 seconds. While it runs, a change made
            // outside the holding operation gets EntityAlreadyInUseException.
            Assert.InRange((DateTime)result["data"]["expiredAt"], DateTime.Now.AddSeconds(290), DateTime.Now.AddSeconds(300));
            Assert.Throws<EntityAlreadyInUseException>(ChangeComment);
        }

        [Fact]
        public void UnlockOrderReleasesTheHold()
        {
            Lock(new { orderId = order.Id, duration = 5 });

            Assert.True((bool)plugin.Run("unlockOrder", new { orderId = order.Id })["success"]);

            // The session is gone as soon as unlockOrder answers, but the hold ends only when the
            // continuous operation returns, so the comment change is retried until it goes
            // through.
            Assert.Null(plugin.OrdersSessionsManager.GetOrderSession(order.Id));
            Assert.True(Eventually(() =>
            {
                try { ChangeComment(); return true; }
                catch (EntityAlreadyInUseException) { return false; }
            }));
        }

        [Fact]
        public void PayOrderAddsTheConfiguredPaymentAndClosesTheOrder()
        {
            var requestId = Guid.NewGuid();

            // The request id passed to Run and the purchase id both end up in the payment's custom
            // data as JSON.
            Assert.True((bool)plugin.Run("payOrder", new { orderId = order.Id, amount = 30000, drasarenPurchaseId = "p-1" }, requestId)["success"]);

            var payment = order.PaymentList.Single();
            Assert.Equal((Settings.Default.payment_type, 300m), (payment.Type.Name, payment.Sum));
            var data = JsonConvert.DeserializeObject<PaymentData>(((CardPaymentItemAdditionalData)payment.AdditionalData).CustomData);
            Assert.Equal((requestId, "p-1"), (data.id, data.drasarenPurchaseId));
            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void SplitOrderMovesItemsIntoAPaidChildOrder()
        {
            // 15000 covers one soup. The soup item is split and one unit moves into a child order
            // with the same waiter, table and guest; payNewOrder then pays the child 150.00 and
            // closes it.
            var result = plugin.Run("splitOrder", new { orderId = order.Id, amount = 15000, payNewOrder = true, items = new[] { new { id = soup.Id, quantity = 1 } } });

            var child = plugin.Host.Orders.Single(o => o != order);
            Assert.Equal(child.Id.ToString(), (string)result["data"]["childOrderId"]);
            var moved = (ProductItem)child.ItemList.Single();
            Assert.Equal((soup.Product, 1m, 1m, "Anna"), (moved.Product, soup.Amount, moved.Amount, moved.Guest.Name));
            Assert.Equal((order.Waiter, order.TableList.Single(), "Anna"), (child.Waiter, child.TableList.Single(), child.GuestList.Single().Name));
            // The link lives in external data: the parent's data key holds a JSON array of child
            // ids, and the child's parent key holds the parent's id.
            Assert.Equal(JsonConvert.SerializeObject(new[] { child.Id }), order.ExternalData["data"]);
            Assert.Equal(order.Id.ToString(), child.ExternalData["parent"]);
            Assert.Equal((OrderStatus.Closed, 150m), (child.Status, child.PaymentList.Single().Sum));
        }

        [Fact]
        public void PrintFiscalReceiptPaysTheUnpaidRestAndFiscalizes()
        {
            order.AddPayment(plugin.Host.AddPaymentType("Cash"), 100);

            // The unpaid rest is 300.00 less the 100.00 in cash, so 200.00 of the plug-in's type
            // is added before the order is fiscalized.
            var result = plugin.Run("printFiscalReceipt", new { orderId = order.Id });

            Assert.True((bool)result["data"]["isFiscalReceiptPrinted"]);
            Assert.True(order.IsFiscalizedBeforePayment);
            Assert.Equal(200m, order.PaymentList.Single(p => p.Type.Name == Settings.Default.payment_type).Sum);
        }

        [Fact]
        public void CancelSplitOrderMovesTheItemsBackAndDeletesTheChild()
        {
            plugin.Run("splitOrder", new { orderId = order.Id, amount = 15000, items = new[] { new { id = soup.Id, quantity = 1 } } });
            var child = plugin.Host.Orders.Single(o => o != order);

            Assert.True((bool)plugin.Run("cancelSplitOrder", new { childOrderId = child.Id })["success"]);

            // The moved soup returns, so the parent's units sum to 2 again. The child is deleted
            // and emptied, and its id drops out of the parent's array.
            Assert.Equal(2m, order.ItemList.Sum(i => i.Amount));
            Assert.Equal((OrderStatus.Deleted, 0), (child.Status, child.ItemList.Count));
            Assert.Equal("[]", order.ExternalData["data"]);
        }

        [Fact]
        public void CancelSplitOrderOfABilledOrderWithNoParentChangesNothing()
        {
            order.Status = OrderStatus.Bill;

            // An order with no parent key is not a child, so the request fails with UNKNOWN_ERROR
            // and the bill is left as it was.
            Assert.Equal("UNKNOWN_ERROR", (string)plugin.Run("cancelSplitOrder", new { childOrderId = order.Id })["errorCode"]);

            Assert.Equal(OrderStatus.Bill, order.Status);
        }

        [Fact]
        public void ASecondLockIsBlockedAndAnUnlockWithoutLockIsRefused()
        {
            Assert.Equal("ORDER_NOT_LOCKED", (string)plugin.Run("unlockOrder", new { orderId = order.Id })["errorCode"]);
            // The second request comes right after the first is answered.
            plugin.Run("lockOrder", new { orderId = order.Id, duration = 5 });

            Assert.Equal("ORDER_BLOCKED", (string)plugin.Run("lockOrder", new { orderId = order.Id })["errorCode"]);
        }

        [Theory]
        [InlineData("lockOrder", OrderStatus.Closed, "ORDER_ALREADY_CLOSED")]
        [InlineData("lockOrder", OrderStatus.Deleted, "ORDER_DELETED")]
        [InlineData("payOrder", OrderStatus.Closed, "ORDER_ALREADY_CLOSED")]
        [InlineData("payOrder", OrderStatus.Deleted, "ORDER_DELETED")]
        public void ClosedAndDeletedOrdersAreRefused(string method, OrderStatus status, string errorCode)
        {
            order.Status = status;

            Assert.Equal(errorCode, (string)plugin.Run(method, new { orderId = order.Id })["errorCode"]);
        }

        [Fact]
        public void APaymentOnAHeldOrderGoesThroughTheHeldSessionAndReleasesIt()
        {
            Lock(new { orderId = order.Id, duration = 5 });

            // While the lock holds, the payment goes through the holding session, and paying ends
            // that session.
            Assert.True((bool)plugin.Run("payOrder", new { orderId = order.Id, amount = 30000 })["success"]);

            Assert.Equal(OrderStatus.Closed, order.Status);
            Assert.Null(plugin.OrdersSessionsManager.GetOrderSession(order.Id));
        }

        [Fact]
        public void ARepeatOfAPaidRequestAnswersSuccess()
        {
            plugin.Run("payOrder", new { orderId = order.Id, amount = 30000, drasarenPurchaseId = "p-1" });

            // The repeat carries no amount; the known purchase id is enough for success, and no
            // second payment is added.
            var repeat = plugin.Run("payOrder", new { orderId = order.Id, drasarenPurchaseId = "p-1" });

            Assert.True((bool)repeat["success"]);
            Assert.Single(repeat["data"]["orders"]);
            Assert.Single(order.PaymentList);
        }

        [Fact]
        public void PayOrderErrorCodes()
        {
            // A 30.00 discount leaves 270.00 to pay. 100.00 would be a partial payment, which the
            // discount forbids, and 280.00 differs from the sum. Items may not come with a
            // payment, and an unknown id is not found; none of these cases adds a payment.
            order.AddDiscount("Promo", 30);
            string Pay(object data) => (string)plugin.Run("payOrder", data)["errorCode"];

            Assert.Equal("DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED", Pay(new { orderId = order.Id, amount = 10000 }));
            Assert.Equal("PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY", Pay(new { orderId = order.Id, amount = 28000 }));
            Assert.Equal("INVALID_PAYLOAD_FORMAT", Pay(new { orderId = order.Id, amount = 27000, items = new[] { new { id = soup.Id, quantity = 1 } } }));
            Assert.Equal("ORDER_NOT_FOUND", Pay(new { orderId = Guid.NewGuid(), amount = 27000 }));
            // The plug-in finds its payment type by the name in its settings, so renaming the type
            // leaves no supported type.
            plugin.Host.PaymentTypes.Single().Name = "Other";
            Assert.Equal("PAYMENT_TYPE_NOT_SUPPORTED", Pay(new { orderId = order.Id, amount = 27000 }));
            Assert.Empty(order.PaymentList);
        }

        [Fact]
        public void TheParentClosesOnceEmptyAndEveryChildIsClosed()
        {
            var items = new[] { new { id = soup.Id, quantity = 1 } };
            plugin.Run("splitOrder", new { orderId = order.Id, amount = 15000, items });
            var first = plugin.Host.Orders.Single(o => o != order);
            plugin.Run("splitOrder", new { orderId = order.Id, amount = 15000, items, payNewOrder = true });
            // After two splits of one soup each, the parent is empty but stays New while the
            // unpaid first child is open.
            Assert.Equal((0m, OrderStatus.New), (order.ResultSum, order.Status));

            plugin.Run("payOrder", new { orderId = first.Id, amount = 15000 });

            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void AnOrderAtTwoPointsOfSaleIsSplitAndEachPartPaid()
        {
            order.AddProduct(plugin.Host.AddProduct("Wine", 200, new PointOfSale { Name = "Bar" }));

            // 500.00 covers the soup at Kitchen and the wine at Bar. The order is split by point
            // of sale: the original keeps Kitchen, a new order takes Bar, and each part is paid
            // its own sum.
            var result = plugin.Run("payOrder", new { orderId = order.Id, amount = 50000 });

            // Each part is answered as it stands after its payment.
            Assert.Equal(new[] { 30000, 20000 }, result["data"]["childOrdersData"].Select(o => (int)o["appliedPayments"].Single()["amount"]));
            Assert.Equal(new[] { ("Kitchen", 300m, OrderStatus.Closed), ("Bar", 200m, OrderStatus.Closed) },
                plugin.Host.Orders.Select(o => (PointOfSaleName(o.PaymentList.Single()), o.PaymentList.Single().Sum, o.Status)));
        }

        /// <summary>
        /// The lockOrder session may appear only after Run answers, so this waits up to five
        /// seconds for it.
        /// </summary>
        private JObject Lock(object data)
        {
            var result = plugin.Run("lockOrder", data);
            Assert.True(Eventually(() => plugin.OrdersSessionsManager.GetOrderSession(order.Id) != null));
            return result;
        }

        private void ChangeComment() =>
            PluginContext.Operations.ChangeOrderComment("Edited", PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());

        /// <summary>
        /// Reads the point of sale's name from the payment's custom data JSON.
        /// </summary>
        private static string PointOfSaleName(PaymentItem payment) =>
            JsonConvert.DeserializeObject<PaymentData>(((CardPaymentItemAdditionalData)payment.AdditionalData).CustomData).name;

        /// <summary>
        /// Polls every 20 ms for up to five seconds. It returns the condition after one last check,
        /// so a success at the deadline still counts.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < until)
                Thread.Sleep(20);
            return condition();
        }
    }
}
