// Stands in for the host program (the POS front): an in-memory restaurant behind PluginContext, and the
// set-up surface that tests use to fill it and to act as the host (close a cafe session, print a cheque,
// press a menu button, call another terminal).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.InMemory
{
    public class InMemoryHost : INotificationService, IIntegrationService
    {
        internal readonly object Sync = new object();
        private readonly string root;
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<ICafeSession> cafeSessionClosed = new Subject<ICafeSession>();
        internal readonly Dictionary<(Guid terminalId, string serviceName, string operationName), Func<object, int, Guid, object>> ExternalOperations =
            new Dictionary<(Guid, string, string), Func<object, int, Guid, object>>();
        internal readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> MenuButtons = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        internal readonly HashSet<Credentials> IssuedCredentials = new HashSet<Credentials>();
        /// <summary>Orders changed by a running continuous operation, with the operation service that holds them.</summary>
        internal readonly Dictionary<Guid, OperationService> HeldOrders = new Dictionary<Guid, OperationService>();
        private int lastOrderNumber;

        public Restaurant Restaurant { get; } = new Restaurant { CrmId = 100500 };
        public TerminalsGroup TerminalsGroup { get; } = new TerminalsGroup { Name = "Main group" };
        public Terminal HostTerminal { get; } = new Terminal { Name = "Host terminal" };
        public HostTerminalSettings HostTerminalSettings { get; } = new HostTerminalSettings();
        public List<TerminalsGroup> TerminalsGroups { get; } = new List<TerminalsGroup>();
        public List<Section> Sections { get; } = new List<Section>();
        public List<Product> Products { get; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<User> Users { get; } = new List<User>();
        public List<Client> Clients { get; } = new List<Client>();
        public List<Reserve> Reserves { get; } = new List<Reserve>();
        public List<CafeSession> CafeSessions { get; } = new List<CafeSession>();
        public List<Order> Orders { get; } = new List<Order>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> NotificationMessages { get; } = new List<string>();
        public List<string> Popups { get; } = new List<string>();
        public string ApplicationVersion { get; set; } = "7.0.0";

        private InMemoryHost(string rootDirectory)
        {
            root = rootDirectory;
            Directory.CreateDirectory(GetConfigsDirectoryPath());
            Directory.CreateDirectory(GetLogsDirectoryPath());
            TerminalsGroup.MainTerminal = HostTerminal;
            TerminalsGroup.Terminals.Add(HostTerminal);
            TerminalsGroups.Add(TerminalsGroup);
        }

        /// <summary>Makes a new host with its folders under rootDirectory (a new temporary folder by default) and puts it behind PluginContext.</summary>
        public static InMemoryHost Install(string rootDirectory = null)
        {
            var host = new InMemoryHost(rootDirectory ?? Path.Combine(Path.GetTempPath(), "front-host-" + Guid.NewGuid().ToString("N")));
            PluginContext.Operations = new OperationService(host, false);
            PluginContext.Notifications = host;
            PluginContext.Integration = host;
            PluginContext.Log = new FileLog(host.GetLogsDirectoryPath());
            return host;
        }

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<ICafeSession> CafeSessionClosed => cafeSessionClosed;
        public ChequePrintingNotification<ChequeExtensions> BillChequePrinting { get; } = new ChequePrintingNotification<ChequeExtensions>();
        public ChequePrintingNotification<ShortenedChequeExtensions> CashChequePrinting { get; } = new ChequePrintingNotification<ShortenedChequeExtensions>();

        public string GetConfigsDirectoryPath() => Path.Combine(root, "configs");
        public string GetLogsDirectoryPath() => Path.Combine(root, "logs");
        public string GetApplicationVersion() => ApplicationVersion;

        public Section AddSection(string name, bool fiscalChequeBeforePaymentEnabled = false)
        {
            var section = new Section { Name = name, FiscalChequeBeforePaymentEnabled = fiscalChequeBeforePaymentEnabled };
            Sections.Add(section);
            return section;
        }

        public Product AddProduct(string name, decimal price, PointOfSale pointOfSale = null)
        {
            var product = new Product { Name = name, Description = name, Price = price, PointOfSale = pointOfSale };
            Products.Add(product);
            return product;
        }

        public PaymentType AddPaymentType(string name, string systemKey = null)
        {
            var type = new PaymentType { Name = name, SystemKey = systemKey };
            PaymentTypes.Add(type);
            return type;
        }

        public User AddUser(string name, string pin = null)
        {
            var user = new User { Name = name, Pin = pin };
            Users.Add(user);
            return user;
        }

        public Terminal AddTerminal(string name)
        {
            var terminal = new Terminal { Name = name };
            TerminalsGroup.Terminals.Add(terminal);
            return terminal;
        }

        public Order AddOrder(IUser waiter, params Table[] tables)
        {
            var order = new Order { Waiter = waiter, TableList = tables.ToList() };
            lock (Sync)
            {
                order.Number = ++lastOrderNumber;
                Orders.Add(order);
            }
            return order;
        }

        internal Order NewOrder(IUser waiter, IEnumerable<Table> tables) => AddOrder(waiter, tables?.ToArray() ?? new Table[0]);

        public Reserve AddReserve(TimeSpan duration)
        {
            var reserve = new Reserve { Duration = duration };
            Reserves.Add(reserve);
            return reserve;
        }

        public CafeSession OpenCafeSession(int number, DateTime openTime)
        {
            var session = new CafeSession { Number = number, OpenTime = openTime };
            CafeSessions.Add(session);
            return session;
        }

        /// <summary>Closes the cafe session and raises the host's notification about it.</summary>
        public void CloseCafeSession(CafeSession session, DateTime closeTime)
        {
            session.CloseTime = closeTime;
            cafeSessionClosed.OnNext(session);
        }

        /// <summary>Prints the order's pre-bill: hands back what the subscribers add to it.</summary>
        public List<ChequeExtensions> PrintBillCheque(Guid orderId) => BillChequePrinting.Raise(orderId);

        /// <summary>Prints the order's fiscal cheque: hands back what the subscribers add to it.</summary>
        public List<ShortenedChequeExtensions> PrintCashCheque(Guid orderId) => CashChequePrinting.Raise(orderId);

        /// <summary>Registers what another terminal answers to an external operation.</summary>
        public void RegisterExternalOperation(ITerminal terminal, string serviceName, string operationName, Func<string, string> handler)
        {
            lock (Sync) ExternalOperations[(terminal.Id, serviceName, operationName)] = (data, moduleId, caller) => handler((string)data);
        }

        /// <summary>Presses a button that a plug-in added to the plugins menu; popups are written out.</summary>
        public void PressPluginsMenuButton(string caption)
        {
            Action<(IViewManager, IReceiptPrinter)> callback;
            lock (Sync) callback = MenuButtons[caption];
            callback((new ViewManager(this), null));
        }

        internal void RaiseOrderChanged(IEnumerable<Order> snapshots)
        {
            foreach (var snapshot in snapshots)
                orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(snapshot));
        }

        internal void AddMessage(List<string> messages, string message)
        {
            lock (Sync) messages.Add(message);
            PluginContext.Log?.Info("[host message] " + message);
        }

        private class ViewManager : IViewManager
        {
            private readonly InMemoryHost host;
            public ViewManager(InMemoryHost host) { this.host = host; }

            public void ShowOkPopup(string title, string message) => Show(title + ": " + message);
            public void ShowErrorPopup(string message) => Show("Error: " + message);

            private void Show(string popup)
            {
                Console.WriteLine("[popup] " + popup);
                host.AddMessage(host.Popups, popup);
            }
        }
    }

    /// <summary>The host's log: one file a day in the logs folder.</summary>
    internal class FileLog : ILog
    {
        private readonly string directory;
        private readonly object sync = new object();
        public FileLog(string directory) { this.directory = directory; }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private void Write(string level, string message)
        {
            var now = DateTime.Now;
            lock (sync)
                File.AppendAllText(Path.Combine(directory, $"plugin-{now:yyyy-MM-dd}.log"), $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
    }
}
