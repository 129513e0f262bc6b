/*
 * Checks the plug-in's read requests (getTerminalGroups, getOrders, getOrderInfo) against orders
 * built on an in-memory host, and the signed callback the plug-in posts when an order someone
 * asked about changes. Each test builds its host through the PluginServices callback and compares
 * the JSON answer of Run. Money comes back in hundredths: 12.345 reads as 1234 and 300.00 as
 * 30000. getOrderInfo follows the parent and child links kept in order external data and merges
 * each child's items and payments into the parent's answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Http.Signature;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.WebSocket;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.MiriZo.Tests
{
    public class OrderReadingTests
    {
        [Fact]
        public void GetTerminalGroupsTagsEachGroupWithTheSocketsIds()
        {
            using var plugin = new PluginServices(host => host.TerminalsGroups.Add(new TerminalsGroup { Name = "Bar" }));
            // As InitSocketAsync fills them.
            Websocket.OrganizationId = plugin.Host.Restaurant.DepartmentId.ToString();
            Websocket.CrmId = plugin.Host.Restaurant.CrmId.ToString();

            var groups = plugin.Run("getTerminalGroups")["data"]["terminalGroups"];

            Assert.Equal(new[] { "Main group", "Bar" }, groups.Select(g => (string)g["name"]));
            // Every group carries the same organization and CRM ids, taken from these static
            // fields. The expected crmId is the text of the host restaurant's CrmId.
            Assert.All(groups, g => Assert.Equal((Websocket.OrganizationId, "100500"), ((string)g["organizationId"], (string)g["crmId"])));
        }

        [Fact]
        public void GetOrdersListsOpenOrdersOfTheTableAndClosedOnRequest()
        {
            // Table 1 gets an open order with a cash payment, a billed order linked to it and
            // reserved for 90 minutes, a closed order and a deleted one. Table 2 has one more
            // order, which never appears.
            Order open = null, bill = null, closed = null;
            using var plugin = new PluginServices(host =>
            {
                var hall = host.AddSection("Hall");
                var table = hall.AddTable(1);
                open = host.AddOrder(null, table);
                open.AddProduct(host.AddProduct("Fish", 12.345m));
                open.AddPayment(host.AddPaymentType("Cash"), 4m);
                bill = host.AddOrder(null, table);
                bill.Status = OrderStatus.Bill;
                bill.ReserveId = host.AddReserve(TimeSpan.FromMinutes(90)).Id;
                bill.ExternalData["parent"] = open.Id.ToString();
                closed = host.AddOrder(null, table);
                closed.Status = OrderStatus.Closed;
                host.AddOrder(null, table).Status = OrderStatus.Deleted;
                host.AddOrder(null, hall.AddTable(2));
            });
            var tableId = open.TableList[0].Id;

            var orders = plugin.Run("getOrders", new { tableId })["data"]["orders"];
            var withClosed = plugin.Run("getOrders", new { tableId, withClosed = "True" })["data"]["orders"];

            Assert.Equal(new[] { open.Id, bill.Id }, orders.Select(o => (Guid)o["orderId"]));
            // Open and billed orders are listed by default. withClosed adds the closed one; the
            // deleted one stays out either way.
            Assert.Equal(new[] { open.Id, bill.Id, closed.Id }, withClosed.Select(o => (Guid)o["orderId"]));
            // Fish at 12.345 counts as 1234 hundredths; less the 4.00 paid in cash, 834 is unpaid.
            Assert.Equal((1234, 834), ((int)orders[0]["sum"], (int)orders[0]["unPaid"]));
            // The billed order takes its parent id from its parent key and isReserve from its
            // reserve. Its duration is the reserve's 90 minutes written as hh:mm:ss.
            Assert.Equal((open.Id.ToString(), true, "01:30:00"), ((string)orders[1]["orderParentId"], (bool)orders[1]["isReserve"], (string)orders[1]["duration"]));
        }

        /// <summary>
        /// Json.NET accepts these relaxed texts with single quotes and unquoted names. A missing or
        /// non-Guid id, or a withClosed that is not a boolean word, is a format error. Only a
        /// well-formed id that matches no order gives ORDER_NOT_FOUND.
        /// </summary>
        [Theory]
        [InlineData("getOrders", "{}", "INVALID_PAYLOAD_FORMAT")]
        [InlineData("getOrders", "{tableId:'table'}", "INVALID_PAYLOAD_FORMAT")]
        [InlineData("getOrders", "{tableId:'5f0c3b8e-3d7a-4f7e-9a53-0c6d0a1e2b44',withClosed:'yes'}", "INVALID_PAYLOAD_FORMAT")]
        [InlineData("getOrderInfo", "{}", "INVALID_PAYLOAD_FORMAT")]
        [InlineData("getOrderInfo", "{orderId:'order'}", "INVALID_PAYLOAD_FORMAT")]
        [InlineData("getOrderInfo", "{orderId:'5f0c3b8e-3d7a-4f7e-9a53-0c6d0a1e2b44'}", "ORDER_NOT_FOUND")]
        public void BadRequestsAreRefusedWithTheirErrorCode(string method, string data, string errorCode)
        {
            using var plugin = new PluginServices();

            var result = plugin.Run(method, JObject.Parse(data));

            Assert.Equal((false, errorCode), ((bool)result["success"], (string)result["errorCode"]));
        }

        [Fact]
        public void GetOrderInfoFoldsModifiersAndSpreadsDiscountsOverItems()
        {
            // The waiter's name holds the code 42 between underscores. The soup has two units with
            // two creams, and the pizza is a compound of two halves under one key with a common
            // cheese modifier. The Manager discount falls on the soup only; the other two apply to
            // the whole order.
            Order order = null;
            using var plugin = new PluginServices(host =>
            {
                order = host.AddOrder(host.AddUser("Anna_42_x"), host.AddSection("Hall").AddTable(5));
                var soup = order.AddProduct(host.AddProduct("Soup", 150m), 2);
                soup.AddModifier(host.AddProduct("Cream", 25m), 2);
                var pizza = order.AddCompound(host.AddProduct("Margherita", 250m), host.AddProduct("Pepperoni", 300m), 1, "pizza-1");
                pizza.CommonModifierList.Add(new ModifierItem { Product = host.AddProduct("Cheese", 100m), Amount = 1, Price = 100m });
                order.AddDiscount("Manager", 20m, new Dictionary<Guid, decimal> { [soup.Id] = 20m });
                order.AddDiscount("Happy hour", 60m);
                order.AddDiscount("Card", 40m);
            });

            var info = plugin.Run("getOrderInfo", new { orderId = order.Id })["data"];

            // Soup 300 + cream 50 + pizza halves 250 and 300 + cheese 100; 120.00 off in all.
            Assert.Equal((100000, 88000, "42"), ((int)info["totalAmount"], (int)info["discountTotalAmount"], (string)info["waiterDrasarenCode"]));
            // Discounts are reported as negative hundredths, in the order they were added.
            Assert.Equal(new[] { -2000, -6000, -4000 }, info["discounts"].Select(d => (int)d["value"]));
            var items = info["items"];
            // The soup's 35000 is 300.00 plus 50.00 of cream, and its price of 17500 is that total
            // over two units. Its discountPrice of 15000 is likewise 30000 over two.
            Assert.Equal(new[] { "Soup", "Margherita", "Pepperoni" }, items.Select(i => (string)i["name"]));
            // (totalPrice, price, discountPrice, discountTotalPrice): modifiers folded into their dish.
            Assert.Equal(new[] { (35000, 17500, 15000, 30000), (25000, 25000, 22500, 22500), (40000, 40000, 37000, 37000) },
                items.Select(i => ((int)i["totalPrice"], (int)i["price"], (int)i["discountPrice"], (int)i["discountTotalPrice"])));
            // The common cheese modifier is folded into the last half: Pepperoni's 300.00 plus
            // 100.00 makes its 40000, and cheese is listed as its ingredient.
            Assert.Equal(new[] { "Cheese" }, items[2]["ingredients"].Select(i => (string)i["name"]));
            // Both halves carry the compound's key as parentItemId.
            Assert.Equal(("pizza-1", "pizza-1"), ((string)items[1]["parentItemId"], (string)items[2]["parentItemId"]));
            // Each order-wide discount gives the item's share halved (two such discounts); the rest goes on
            // the last entry, so the entries add up to the item's whole discount.
            Assert.Equal(new[] { ("Manager", -2000), ("Happy hour", -900), ("Card", -2100) }, Discounts(items[0]));
            Assert.Equal(new[] { ("Happy hour", 750), ("Card", 1750) }, Discounts(items[1]));
            Assert.Equal(new[] { ("Happy hour", 900), ("Card", 2100) }, Discounts(items[2]));
        }

        [Fact]
        public void GetOrderInfoListsPaymentsMergesChildOrdersAndAttachesTheParent()
        {
            Order parent = null, child = null;
            PaymentItem prepay = null, parentPaid = null, childPaid = null;
            using var plugin = new PluginServices(host =>
            {
                // The plug-in's own payment type and cash. Parent and child are linked in external
                // data the way splitOrder leaves them.
                var table = host.AddSection("Hall").AddTable(5);
                var tips = host.AddPaymentType(Settings.Default.payment_type);
                var cash = host.AddPaymentType("Cash");
                parent = host.AddOrder(null, table);
                parent.AddProduct(host.AddProduct("Soup", 300m));
                // A payment of the plug-in's type that is not approved comes first on both orders.
                parent.AddPayment(tips, 10m, PaymentStatus.Unprocessed, "{\"drasarenPurchaseId\":\"buy-0\"}");
                parentPaid = parent.AddPayment(tips, 100m, customData: "{\"drasarenPurchaseId\":\"buy-1\"}");
                prepay = parent.AddPayment(cash, 50m);
                prepay.IsPrepay = true;
                parent.AddPayment(cash, 10m, PaymentStatus.Unprocessed);
                child = host.AddOrder(null, table);
                child.AddProduct(host.AddProduct("Tea", 80m));
                child.AddPayment(tips, 80m, PaymentStatus.Unprocessed, "{\"drasarenPurchaseId\":\"buy-0\"}");
                childPaid = child.AddPayment(tips, 80m, customData: "{\"drasarenPurchaseId\":\"buy-2\"}");
                parent.ExternalData["data"] = $"[\"{child.Id}\"]";
                child.ExternalData["parent"] = parent.Id.ToString();
            });

            var info = plugin.Run("getOrderInfo", new { orderId = parent.Id })["data"];
            var childInfo = plugin.Run("getOrderInfo", new { orderId = child.Id })["data"];

            // Only approved payments are applied, so the unprocessed ones (buy-0 and the 10.00 in
            // cash) are left out. isDrasarenRestPayment marks the plug-in's type, isPrepay marks
            // the cash prepayment, and paidOrderId gives the order each payment came from.
            Assert.Equal(new[] { (10000, true, false, "buy-1", parent.Id), (5000, false, true, null, parent.Id), (8000, true, false, "buy-2", child.Id) },
                info["appliedPayments"].Select(p => ((int)p["amount"], (bool)p["isDrasarenRestPayment"], (bool)p["isPrepay"], (string)p["drasarenPurchaseId"], (Guid)p["paidOrderId"])));
            Assert.Equal(new[] { parentPaid.Id, prepay.Id, childPaid.Id }, info["appliedPayments"].Select(p => (Guid)p["id"]));
            // The child's tea is merged into the parent's items, so the total is 300.00 plus
            // 80.00.
            Assert.Equal(new[] { ("Soup", parent.Id), ("Tea", child.Id) }, info["items"].Select(i => ((string)i["name"], (Guid)i["orderId"])));
            Assert.Equal((38000, 38000), ((int)info["totalAmount"], (int)info["discountTotalAmount"]));
            // The child is also listed on its own, with its 80.00 fully paid.
            Assert.Equal((child.Id, 8000, 0), ((Guid)info["childOrders"][0]["orderId"], (int)info["childOrders"][0]["totalAmount"], (int)info["childOrders"][0]["unPaid"]));
            // From the child's side, the parent is found through the parent key and reported with
            // its merged total.
            Assert.Equal((parent.Id.ToString(), parent.Id.ToString(), 38000), ((string)childInfo["orderParentId"], (string)childInfo["parentOrderData"]["orderId"], (int)childInfo["parentOrderData"]["totalAmount"]));
        }

        [Fact]
        public void ChangeOfAnAskedOrderIsPostedSignedToTheCallback()
        {
            Order asked = null, other = null;
            using var plugin = new PluginServices(host =>
            {
                var table = host.AddSection("Hall").AddTable(1);
                asked = host.AddOrder(null, table);
                other = host.AddOrder(null, table);
            });
            // A local listener collects the Signature header and body of each callback.
            var url = $"http://127.0.0.1:{PluginServices.FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var posts = new ConcurrentQueue<(string signature, string body)>();
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        posts.Enqueue((context.Request.Headers["Signature"], reader.ReadToEnd()));
                    context.Response.Close();
                }
            });
            Settings.Default.callback_url = url;

            // Asking for this order's info marks it for callbacks. Both orders then change, but
            // only the asked one is posted.
            plugin.Run("getOrderInfo", new { orderId = asked.Id });
            foreach (var order in new[] { other, asked })
                PluginContext.Operations.AddOrderExternalData("note", new ExternalDataItem("seen", false), order, CredentialsHelper.GetCredentials());

            var (signature, body) = Assert.Single(posts);
            // The Signature header verifies against the body exactly as it was posted.
            Assert.True(SignatureHelper.VerifySignature(signature, body));
            Assert.Equal(asked.Number.ToString(), (string)JObject.Parse(body)["orderNumber"]);
        }

        /// <summary>
        /// Pairs each discount entry's id with its value.
        /// </summary>
        private static IEnumerable<(string, int)> Discounts(JToken item) => item["discounts"].Select(d => ((string)d["id"], (int)d["value"]));
    }
}
