// Stands in for the host's operation service: reads and changes the in-memory restaurant as each
// operation says. Every change needs credentials the host issued; an order changed inside a running
// continuous operation is held by that operation's service until it ends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.InMemory
{
    /// <summary>
    /// Keeps no state beyond the shared InMemoryHost and the continuous flag. Order reads take
    /// host.Sync and return copies of the orders. Each order-changing method goes through the
    /// private Change. Under the same lock, Change checks the credentials against the host's issued
    /// list and lets the caller fetch orders through a take callback, which refuses any order held
    /// by another service. Change then spreads discounts on each touched order and snapshots it,
    /// and calls RaiseOrderChanged only after the lock is released. ExecuteContinuousOperation runs
    /// its action on a second, continuous service and drops that service's holds in a finally
    /// block.
    /// </summary>
    internal class OperationService : IOperationService
    {
        private readonly InMemoryHost host;
        private readonly bool continuous;

        public OperationService(InMemoryHost host, bool continuous)
        {
            this.host = host;
            this.continuous = continuous;
        }

        public IRestaurant GetHostRestaurant() => host.Restaurant;
        public ITerminalsGroup GetHostTerminalsGroup() => host.TerminalsGroup;
        public IEnumerable<ITerminalsGroup> GetTerminalsGroups() => host.TerminalsGroups.ToList();
        public IEnumerable<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group) => host.TerminalsGroups.First(g => g.Id == group.Id).Terminals.ToList();
        public IHostTerminalSettings GetHostTerminalSettings() => host.HostTerminalSettings;
        public IEnumerable<IRestaurantSection> GetRestaurantSections() => host.Sections.ToList();
        public IEnumerable<IPaymentType> GetPaymentTypes() => host.PaymentTypes.ToList();
        public string GetPaymentSystemKey(IPaymentType paymentType) => host.PaymentTypes.FirstOrDefault(t => t.Id == paymentType.Id)?.SystemKey;
        public IProduct GetProductById(Guid id) => host.Products.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException($"Product {id} not found");
        public IClient GetClientById(Guid id) => host.Clients.FirstOrDefault(c => c.Id == id);
        public IReserve GetReserveById(Guid id) => host.Reserves.FirstOrDefault(r => r.Id == id);

        public ICredentials AuthenticateByPin(string pin, IUser user = null)
        {
            var owner = host.Users.FirstOrDefault(u => u.Pin != null && u.Pin == pin) ?? throw new AuthenticationException("Wrong pin");
            var credentials = new Credentials { Owner = owner, ActingFor = user ?? owner };
            lock (host.Sync) host.IssuedCredentials.Add(credentials);
            return credentials;
        }

        public IEnumerable<IOrder> GetOrders(bool includeDeleted = false)
        {
            lock (host.Sync) return host.Orders.Where(o => includeDeleted || o.Status != OrderStatus.Deleted).Select(o => o.Copy()).ToList();
        }

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException($"Order {id} not found");

        public IOrder TryGetOrderById(Guid id)
        {
            lock (host.Sync) return host.Orders.FirstOrDefault(o => o.Id == id)?.Copy();
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (host.Sync) return host.Orders.FirstOrDefault(o => o.Id == order.Id)?.ExternalData.TryGetValue(key, out var value) == true ? value : null;
        }

        public void AddErrorMessage(string message, string source) => host.AddMessage(host.ErrorMessages, message);
        public void AddNotificationMessage(string message, string source) => host.AddMessage(host.NotificationMessages, message);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            lock (host.Sync) host.MenuButtons[caption] = ctx => callback(ctx);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (host.Sync) host.MenuButtons.Remove(caption); });
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest data, string serviceName, int moduleId, Guid terminalId), TResponse> handler)
        {
            var key = (host.HostTerminal.Id, serviceName, operationName);
            lock (host.Sync) host.ExternalOperations[key] = (data, moduleId, caller) => handler(((TRequest)data, serviceName, moduleId, caller));
            return System.Reactive.Disposables.Disposable.Create(() => { lock (host.Sync) host.ExternalOperations.Remove(key); });
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest data, ITerminal terminal)
        {
            Func<object, int, Guid, object> handler;
            lock (host.Sync)
                if (!host.ExternalOperations.TryGetValue((terminal.Id, serviceName, operationName), out handler))
                    throw new InvalidOperationException($"Terminal {terminal.Name} has no operation {serviceName}.{operationName}");
            return (TResponse)handler(data, moduleId, host.HostTerminal.Id);
        }

        public void ExecuteContinuousOperation(Action<IOperationService> action)
        {
            var operation = new OperationService(host, true);
            try
            {
                action(operation);
            }
            finally
            {
                lock (host.Sync)
                    foreach (var held in host.HeldOrders.Where(h => h.Value == operation).ToList())
                        host.HeldOrders.Remove(held.Key);
            }
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var edits = (EditSession)session;
            var created = new Dictionary<Guid, Order>();
            Change(credentials, take =>
            {
                var changed = new List<Order>();
                foreach (var comment in edits.Comments)
                    take(comment.order).Comment = comment.comment;
                foreach (var stub in edits.NewOrders)
                {
                    var order = host.NewOrder(((Credentials)credentials).ActingFor, stub.Tables?.Cast<Table>());
                    var guests = stub.Guests.ToDictionary(g => g.Id, g => order.AddGuest(g.Name));
                    foreach (var item in stub.Items)
                    {
                        var added = order.AddProduct((Product)item.Product, item.Amount, item.Guest == null ? null : guests[item.Guest.Id]);
                        foreach (var modifier in item.Modifiers)
                            added.AddModifier((Product)modifier.product, modifier.amount);
                    }
                    created[stub.Id] = order;
                    changed.Add(order);
                }
                return changed;
            });
            return new Submitted(created.ToDictionary(c => c.Key, c => (IOrder)c.Value.Copy()));
        }

        public void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, ICredentials credentials) =>
            Change(credentials, take => take(order).ExternalData[key] = data.Value);

        public void CancelBill(IOrder order, ICredentials credentials) => Change(credentials, take =>
        {
            var state = take(order);
            if (state.Status != OrderStatus.Bill)
                throw new InvalidOperationException($"Order {order.Id} has no bill");
            state.Status = OrderStatus.New;
        });

        public void DeleteOrder(IOrder order, ICredentials credentials) => Change(credentials, take => take(order).Status = OrderStatus.Deleted);

        public IOrderCookingItem SplitOrderCookingItem(decimal amount, IOrder order, IOrderCookingItem item, ICredentials credentials) => Change(credentials, take =>
        {
            var state = take(order);
            var source = FindItem(state, item.Id);
            if (amount <= 0 || amount >= source.Amount)
                throw new InvalidOperationException($"Cannot split {amount} of {source.Amount}");
            var part = source.Copy(true);
            part.Amount = amount;
            source.Amount -= amount;
            state.ItemList.Insert(state.ItemList.IndexOf(source) + 1, part);
            return (IOrderCookingItem)part.Copy(false);
        });

        public void MoveOrderItemToAnotherOrder(IOrderCookingItem item, IOrder sourceOrder, IOrderGuestItem guest, IOrder targetOrder, ICredentials credentials) =>
            Change(credentials, take =>
            {
                var source = take(sourceOrder);
                var target = take(targetOrder);
                var moved = FindItem(source, item.Id);
                source.ItemList.Remove(moved);
                moved.Guest = guest == null ? null : target.GuestList.First(g => g.Id == guest.Id);
                target.ItemList.Add(moved);
            });

        public CheckSplitRequiredResultData NeedToSplitOrderBeforePayment(IOrder order)
        {
            List<PointOfSale> points;
            lock (host.Sync) points = PointsOfSale(FindOrder(order.Id));
            return new CheckSplitRequiredResultData(points.Count > 1 ? CheckSplitRequiredResult.Required : CheckSplitRequiredResult.NotRequired, points.FirstOrDefault());
        }

        /// <summary>Keeps the products of the first point of sale in the order and moves each other point's products into an order of its own.</summary>
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials) => Change(credentials, take =>
        {
            var state = take(order);
            var parts = new List<Order> { state };
            foreach (var point in PointsOfSale(state).Skip(1))
            {
                var part = host.NewOrder(state.Waiter, state.TableList);
                foreach (var item in state.ItemList.Where(i => !i.Deleted && PointOf(i) == point).ToList())
                {
                    state.ItemList.Remove(item);
                    item.Guest = item.Guest == null ? null : part.GuestList.FirstOrDefault(g => g.Name == item.Guest.Name) ?? part.AddGuest(item.Guest.Name);
                    part.ItemList.Add(item);
                }
                parts.Add(take(part));
            }
            return parts;
        }).Select(o => (IOrder)TryGetOrderById(o.Id)).ToList();

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPointOfSale pointOfSale,
            IPaymentType paymentType, IOrder order, ICredentials credentials) => Change(credentials, take =>
        {
            var payment = new PaymentItem { Type = paymentType, Sum = sum, Status = isProcessed ? PaymentStatus.Approved : PaymentStatus.Unprocessed, AdditionalData = additionalData };
            take(order).PaymentList.Add(payment);
            return payment.Copy();
        });

        public void DeletePaymentItem(IPaymentItem payment, IOrder order, ICredentials credentials) =>
            Change(credentials, take => take(order).PaymentList.RemoveAll(p => p.Id == payment.Id));

        public void ChangePaymentItemCustomData(string customData, IPaymentItem payment, IOrder order, ICredentials credentials) => Change(credentials, take =>
        {
            var state = take(order).PaymentList.First(p => p.Id == payment.Id);
            state.AdditionalData = new CardPaymentItemAdditionalData((state.AdditionalData as CardPaymentItemAdditionalData)?.CardNumber, customData);
        });

        public void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool printCheque, ICredentials credentials) =>
            Change(credentials, take => take(order).IsFiscalizedBeforePayment = true);

        /// <summary>Closes the order when its payments cover ResultSum.</summary>
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials) => Change(credentials, take =>
        {
            var state = take(order);
            var paid = state.PaymentList.Sum(p => p.Sum);
            if (paid < state.ResultSum)
                throw new PaymentActionFailedException($"Order #{state.Number} is not paid in full", $"Paid {paid} of {state.ResultSum}", "NotEnoughPayments");
            state.PaymentList.ForEach(p => p.Status = PaymentStatus.Approved);
            state.Status = OrderStatus.Closed;
            state.CloseTime = DateTime.Now;
        });

        private void Change(ICredentials credentials, Action<Func<IOrder, Order>> change) => Change(credentials, take => { change(take); return 0; });

        /// <summary>Runs one change under the host's lock, then tells subscribers about every order it touched.</summary>
        private T Change<T>(ICredentials credentials, Func<Func<IOrder, Order>, T> change)
        {
            var snapshots = new List<Order>();
            T result;
            lock (host.Sync)
            {
                if (!(credentials is Credentials issued) || !host.IssuedCredentials.Contains(issued))
                    throw new AuthenticationException("Credentials were not issued by this host");
                var changed = new List<Order>();
                result = change(order =>
                {
                    var state = FindOrder(order.Id);
                    if (host.HeldOrders.TryGetValue(state.Id, out var holder) && holder != this)
                        throw new EntityAlreadyInUseException($"Order #{state.Number} is held by another operation");
                    if (continuous)
                        host.HeldOrders[state.Id] = this;
                    if (!changed.Contains(state))
                        changed.Add(state);
                    return state;
                });
                foreach (var state in changed)
                {
                    state.SpreadDiscounts();
                    snapshots.Add(state.Copy());
                }
            }
            host.RaiseOrderChanged(snapshots);
            return result;
        }

        private Order FindOrder(Guid id) => host.Orders.FirstOrDefault(o => o.Id == id) ?? throw new InvalidOperationException($"Order {id} not found");

        private static CookingItem FindItem(Order order, Guid id) =>
            order.ItemList.FirstOrDefault(i => i.Id == id) ?? throw new InvalidOperationException($"Item {id} not found in order #{order.Number}");

        private static PointOfSale PointOf(CookingItem item) => item.PricedParts.First().Product.PointOfSale;

        private static List<PointOfSale> PointsOfSale(Order order) => order.ItemList.Where(i => !i.Deleted).Select(PointOf).Distinct().ToList();

        private class Submitted : ISubmittedEntities
        {
            private readonly Dictionary<Guid, IOrder> orders;
            public Submitted(Dictionary<Guid, IOrder> orders) { this.orders = orders; }
            public IOrder Get(INewOrderStub order) => orders[order.Id];
        }
    }
}
