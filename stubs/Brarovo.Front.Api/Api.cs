// Stands in for the host's plug-in API (the POS front program): the surface the plug-in calls.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>The host creates the plug-in's class that implements this.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
        public static ILog Log { get; internal set; }
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetLogsDirectoryPath();
        string GetApplicationVersion();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<ICafeSession> CafeSessionClosed { get; }
        ChequePrintingNotification<ChequeExtensions> BillChequePrinting { get; }
        ChequePrintingNotification<ShortenedChequeExtensions> CashChequePrinting { get; }
    }

    /// <summary>A notification whose subscribers hand back what is added to the cheque being printed.</summary>
    public sealed class ChequePrintingNotification<T> where T : class
    {
        private readonly List<Func<Guid, T>> handlers = new List<Func<Guid, T>>();

        public IDisposable Subscribe(Func<Guid, T> handler)
        {
            lock (handlers) handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (handlers) handlers.Remove(handler); });
        }

        internal List<T> Raise(Guid orderId)
        {
            Func<Guid, T>[] current;
            lock (handlers) current = handlers.ToArray();
            var result = new List<T>();
            foreach (var handler in current)
            {
                var extension = handler(orderId);
                if (extension != null) result.Add(extension);
            }
            return result;
        }
    }

    public interface IOperationService
    {
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        IEnumerable<ITerminalsGroup> GetTerminalsGroups();
        IEnumerable<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group);
        IHostTerminalSettings GetHostTerminalSettings();
        IEnumerable<IRestaurantSection> GetRestaurantSections();
        IEnumerable<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IProduct GetProductById(Guid id);
        IClient GetClientById(Guid id);
        IReserve GetReserveById(Guid id);
        ICredentials AuthenticateByPin(string pin, IUser user = null);

        IEnumerable<IOrder> GetOrders(bool includeDeleted = false);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        string TryGetOrderExternalDataByKey(IOrder order, string key);

        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest data, string serviceName, int moduleId, Guid terminalId), TResponse> handler);
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest data, ITerminal terminal);

        /// <summary>Runs the action with an operation service of its own; the orders it changes are held until it ends.</summary>
        void ExecuteContinuousOperation(Action<IOperationService> action);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials);

        void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, ICredentials credentials);
        void CancelBill(IOrder order, ICredentials credentials);
        void DeleteOrder(IOrder order, ICredentials credentials);
        IOrderCookingItem SplitOrderCookingItem(decimal amount, IOrder order, IOrderCookingItem item, ICredentials credentials);
        void MoveOrderItemToAnotherOrder(IOrderCookingItem item, IOrder sourceOrder, IOrderGuestItem guest, IOrder targetOrder, ICredentials credentials);
        CheckSplitRequiredResultData NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData,
            IPointOfSale pointOfSale, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem payment, IOrder order, ICredentials credentials);
        void ChangePaymentItemCustomData(string customData, IPaymentItem payment, IOrder order, ICredentials credentials);
        void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool printCheque, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
    }
}
