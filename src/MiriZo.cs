/*
 * Boots the plugin. The constructor makes sure a WPF dispatcher exists, builds the services in
 * dependency order, and throws when the host restaurant has no CRM id. On the main terminal only,
 * it also adds a websocket, a reconnect timer and a session report manager. Every disposable it
 * creates is pushed onto one stack, which Dispose unwinds in reverse. Whether the websocket may
 * connect is held in socketActivationAllowed: the activation-status event writes it and the timer
 * callback reads it on a thread-pool thread, while the static SocketState keeps the last observed
 * link state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.MiriZo.Cheque;
using Brarovo.Front.Api.MiriZo.Extensions;
using Brarovo.Front.Api.MiriZo.Http.Signature;
using Brarovo.Front.Api.MiriZo.Json;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.LogSender;
using Brarovo.Front.Api.MiriZo.Orders;
using Brarovo.Front.Api.MiriZo.OrganizationActivation;
using Brarovo.Front.Api.MiriZo.OrganizationActivation.Enum;
using Brarovo.Front.Api.MiriZo.Ping;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.RemoteCommands;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.SessionReport;
using Brarovo.Front.Api.MiriZo.Troubles;
using Brarovo.Front.Api.MiriZo.WebSocket;

using TimeoutException = System.TimeoutException;

namespace Brarovo.Front.Api.MiriZo
{
    [PluginLicenseModuleId(moduleId)]
    public class MiriZo : IFrontPlugin
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(MiriZo));
        internal static readonly string PluginName = "JaltarioTips";
        public static string FileVersion = string.Empty;

        /// <summary>
        /// Used both for the license attribute on the class and as the id handed to SettingsManager
        /// and OrganizationActivationManager, so the three always agree.
        /// </summary>
        internal const int moduleId = 21093018;
        private static string serviceName = typeof(MiriZo).Namespace;

        /// <summary>
        /// Holds every disposable service, the websocket and the timer, pushed in creation order so
        /// Dispose tears them down newest first; the settings manager, pushed first, goes last.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        private Websocket socket;
        private BillChequePrinter billChequePrinter;
        private CashChequePrinter cashChequePrinter;
        private OrderChangeNotificationManager orderChangeNotificationManager;
        private SettingsManager settingsManager;
        private SessionReportManager sessionReportManager;
        private TroubleManager troubleManager;
        private PingManager pingManager;
        private RemoteCommandManager remoteCommandManager;
        private CommandHandlerFactory commandHandlerFactory;
        private OrdersSessionsManager ordersSessionsManager;
        private OrganizationActivationManager orgActivationManager;

        /// <summary>
        /// Flag indicating whether the WebSocket connection should be established.
        /// Determined by <see cref="OrganizationActivationManager.Status"/> and updated
        /// in <see cref="OnOrganizationActivationStatusChanged"/>.
        /// </summary>
        private volatile bool socketActivationAllowed;

        /// <summary>
        /// Indicates whether the WebSocket connection to the middleware server is currently active.
        /// Updated by the periodic state-check timer.
        /// </summary>
        public static bool SocketState = false;

        /// <summary>
        /// Set once InitializeUiDispatcher has created the Application; false while the host's own
        /// is reused.
        /// </summary>
        private static bool uiApplicationCreated;

        /// <summary>
        /// After this call Application.Current is non-null: a host-provided Application is reused,
        /// otherwise a new one is run on a dedicated STA thread and the caller blocks until it has
        /// started.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return;
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // WPF needs an STA thread; app.Run blocks this thread in the dispatcher loop until
                // ShutdownUiDispatcher queues a shutdown.
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the Application from ending when a window it shows
                    // is closed, so the only way out is the shutdown queued in
                    // ShutdownUiDispatcher.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    uiApplicationCreated = true;

                    StartupEventHandler startupHandler = null;
                    // Declared before it is assigned so the lambda can refer to itself and
                    // unsubscribe after signalling, which makes it run once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Returns only after Startup has fired, so Application.Current is set before the
                // constructor goes on; the event is disposed after this wait, by which time Set
                // has already been called.
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // Queued, not synchronous, and applied only to the Application created here, never to
            // one the host created.
            if (uiApplicationCreated)
                Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }

        public void Dispose()
        {
            // The dispatcher shutdown is queued first, then the handlers are detached, then
            // subscriptions are disposed last-in first-out.
            ShutdownUiDispatcher();
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;

            if (orgActivationManager != null)
            {
                orgActivationManager.OrganizationActivationStatusChanged -= OnOrganizationActivationStatusChanged;
            }

            // On the main terminal the order is session report manager, timer, socket, then the
            // services from InitServices in reverse, ending with the settings manager, so the
            // timer stops scheduling checks before the socket it polls is disposed.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
        /// <summary>
        /// Looked up again on every access. Null when no payment type has the system key
        /// "JaltarioTipsPayment".
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                // Queries the host's payment types on each get and returns the first whose system
                // key matches, so a type added later is picked up on the next read.
                return PluginContext.Operations
                           .GetPaymentTypes()
                           .FirstOrDefault(x => PluginContext.Operations.GetPaymentSystemKey(x) == "JaltarioTipsPayment");
            }
        }

        public MiriZo()
        {
            InitializeUiDispatcher();

            // Attached before anything can throw; the CrmId failure path below relies on Dispose
            // to detach it again.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Created before the CrmId check because the failure path calls Dispose, which drains
            // this stack.
            subscriptions = new Stack<IDisposable>();
            FileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            SettingsManager.CheckSettingsFile();

            var crmInstitutionId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            // Fails when there is no host restaurant or its CrmId string is empty. The UI thread
            // and the unhandled-exception handler already in place are released first.
            if (string.IsNullOrEmpty(crmInstitutionId))
            {
                _logger.Error($"CrmId {crmInstitutionId ?? "<NULL>"} not defined");
                Dispose();
                throw new ApplicationException("Crm Id is not defined");
            }

            // Reached only with a non-empty CrmId; it creates the settings manager used by every
            // later step and orgActivationManager, which must exist before the event subscription
            // below.
            InitServices();

            _logger.Info($"Registered payment types: {PluginContext.Operations.GetPaymentTypes().ToJson()}");
            LogSettings();

            // Регистрируем обработчик изменения статуса лицензии/активации организации.
            // При переходе в состояние ACTIVATE на главном терминале поднимается WebSocket,
            // при переходе в любое другое состояние соединение закрывается и автоподключение запрещается (см. CheckAndReconnectSocket).
            orgActivationManager.OrganizationActivationStatusChanged += OnOrganizationActivationStatusChanged;

            // Secondary terminals get no socket, timer or session report manager; socket stays
            // null there, which ConnectToWebsocket tolerates through its null-conditional call and
            // the activation handler avoids by returning early.
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                socket = new Websocket(settingsManager, troubleManager, commandHandlerFactory);
                subscriptions.Push(socket);

                // Сразу берём актуальный статус лицензии (мог быть изменён до старта плагина).
                socketActivationAllowed = orgActivationManager.Status == OrganizationActivationStatus.ACTIVATE;

                if (socketActivationAllowed)
                {
                    ConnectToWebsocket();
                }

                // Fires first after 60 s and then every 15 s, calling CheckAndReconnectSocket on a
                // thread-pool thread; disposing it from the stack stops further calls.
                subscriptions.Push(new Timer(CheckAndReconnectSocket, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(15)));

#pragma warning disable S1481
                // PaymentType is read once here, so the manager gets the payment type present at
                // construction, or null if none has the system key yet.
                sessionReportManager = new SessionReportManager(settingsManager, PaymentType);
                subscriptions.Push(sessionReportManager);
#pragma warning restore S1481
            }

            SignatureHelper.GenerateSignature("TEST");
            SignatureHelper.VerifySignature(
                "B7C2pDPPFXth1qmvG5ngmos9Q6+RaRMs+J7IZsq0gJndn30n3L/yyEc0szd1aXoX72hHyYxhrMZt/LHBiS9LqE5poTLlO7IjE5Qz3WM1+PaU+3T5qJ63nqfaBxiISgg0Kn85YpZ4w44ucqoAyN9tJDr1Wyiw3cJLq3l1+cGBik8T+4L9ADI+fDnxiLAeVaQWzRgCLqtAo4SKeDZeeXEQz24F6hotAAz7dMs3Szf7gmRo5Vqp8IO+B6iVaB4f4egIPb+K8U5kS6ojYWwiSZCgMgto+8FY4nlfv25hyZZZVm8itSVg1AZAwlimH16Dr373i9AGE1asZsnS8Zfz4JMS6g==",
                "{\"id\":\"C976D8DD-ECC1-D6E3-0660-A42E22E95B09\",\"pluginName\":\"DrasarenPlugin\",\"pluginMethod\":\"getOrders\",\"organizationId\":\"1\",\"terminalId\":\"1\",\"pluginModuleId\":\"21016318\",\"timeout\":5,\"data\":{\"tableId\":\"e8c989bd-fc93-4560-b910-91adf5010fab\",\"withClosed\":false}}");
        }

        /// <summary>
        /// Запускает инициализацию подключения к middleware-серверу (<c>ws://</c> / <c>wss://</c>).
        /// </summary>
        private void ConnectToWebsocket()
        {
            // The returned task is not awaited, so the constructor and the activation handler go
            // on before the connection completes; with no socket the call does nothing.
            socket?.InitSocketAsync().LogExceptions();
        }

        /// <summary>
        /// Вызывается менеджером активации организации при изменении её статуса.
        /// При переходе в состояние <see cref="OrganizationActivationStatus.ACTIVATE"/>
        /// на главном терминале поднимается WebSocket-соединение с сервером плагина,
        /// при переходе в любое другое состояние соединение закрывается.
        /// </summary>
        private void OnOrganizationActivationStatusChanged(object sender, (OrganizationActivationStatus, OrganizationActivationStatus) e)
        {
            _logger.Info($"Activation status changed: {e.Item1} -> {e.Item2}");
            // Only the main terminal holds a socket, so other terminals just log the change.
            if (!PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                return;

            // Item2 is the new status; only ACTIVATE allows connecting, and every other value
            // closes the link.
            if (e.Item2 == OrganizationActivationStatus.ACTIVATE)
            {
                socketActivationAllowed = true;
                ConnectToWebsocket();
            }
            else
            {
                // Cleared before closing, so the next timer tick sees a closed socket with
                // activation disallowed and returns without reconnecting.
                socketActivationAllowed = false;
                socket.CloseConnection();
            }
        }

        private string SetSocketState((bool state, string errorCode, int timeoutMs, Guid cmdId) ctx)
        {
            if (SocketState != ctx.state)
            {
                _logger.Info($"Socket state changed {ctx.state}");
            }

            SocketState = ctx.state;
            return null;
        }

        /// <summary>
        /// Обновляет состояние соединения с сервером и переподключает WebSocket при необходимости.
        /// Вызывается по таймеру каждые 15 с после первой минуты работы плагина.
        /// </summary>
        private void CheckAndReconnectSocket(object state)
        {
            // Everything is caught because an exception escaping a System.Threading.Timer callback
            // is unhandled on a thread-pool thread and would end the process.
            try
            {
                var socketState = socket.State;
                _logger.Info($"Socket state is {socketState}");

                // An empty address means no server change; a non-empty one that differs from
                // socket.Server forces a reconnect even while the socket is open.
                var address = settingsManager.GetAndUpdateWebSocketServerAddress();
                var isChangeServer = false;

                if (!string.IsNullOrEmpty(address) && address != socket.Server)
                {
                    _logger.Info("Переключаем на новый сервер");
                    isChangeServer = true;
                }

                // Connecting counts as alive along with Open, so an attempt already in progress is
                // not restarted.
                var currentState = socket.State;
                var isSocketClosed = currentState != WebSocketState.Connecting && currentState != WebSocketState.Open;

                // Closed while activation is disallowed: SocketState is left as it was and no
                // reconnect is tried, which keeps a socket closed by the activation handler
                // closed.
                if (isSocketClosed && !socketActivationAllowed)
                    return;

                if (isSocketClosed)
                {
                    SocketState = false;
                    SetSocketStateToTerminals(false);
                }
                else
                {
                    SocketState = true;
                    SetSocketStateToTerminals(true);
                }

                // Closed and allowed reconnects and then calls SendCallbackIfRequired; open with a
                // new address reconnects to it; open on the same address only sets SocketState.
                // For example, Open with an address equal to socket.Server sets SocketState to
                // true and does nothing else.
                if (isSocketClosed || isChangeServer)
                    socket.InitSocketAsync().LogExceptions();

                if (isSocketClosed)
                    socket.SendCallbackIfRequired();
            }
            catch (Exception e)
            {
                _logger.Error("Error on handle socket state change", e);
            }
        }

        private void SetSocketStateToTerminals(bool state)
        { }

        private void LogSettings()
        {
            try
            {
                // All settings are logged as one line with the pin masked; any failure is only
                // logged, so it cannot stop the constructor.
                var s = Settings.Default;
                _logger.Info($"Current settings: websocket_server = {s.websocket_server}, " +
                             $"payment_type = {s.payment_type}, " +
                             $"pin = {MaskSecret(s.pin)}, " +
                             $"callback_url = {s.callback_url}, " +
                             $"qrEndpointTemplate = {s.qrEndpointTemplate}, " +
                             $"qrSizeMm = {s.qrSizeMm}, " +
                             $"qrTextLabel = {s.qrTextLabel}, " +
                             $"qrTextSize = {s.qrTextSize}, " +
                             $"{nameof(s.printOnPrecheque)} = {s.printOnPrecheque}, " +
                             $"{nameof(s.printOnFiscalCheque)} = {s.printOnFiscalCheque}, " +
                             $"drasarenRestInstitutionId = {s.drasarenRestInstitutionId}, " +
                             $"{nameof(s.qrSurfaceCode)} = {s.qrSurfaceCode}, " +
                             $"qrHeaderText = {s.qrHeaderText}, " +
                             $"serviceName = {s.serviceName}, " +
                             $"{nameof(s.timeout)} = {s.timeout}, " +
                             $"{nameof(s.activationStatus)} = {s.activationStatus}");
            }
            catch (Exception e)
            {
                _logger.Error("Error on log settings", e);
            }
        }

        internal static string MaskSecret(string value)
        {
            // Reports only whether a value is present: null or "" gives "<empty>", and any other
            // string, such as "1234", gives "<set>".
            return string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
        }

        /// <summary>
        /// The order follows dependencies: settings come first since most services take them, the
        /// three managers come before the factory that receives them, and orgActivationManager
        /// comes before the cheque printers built on it. The push order here fixes the reverse
        /// order of disposal.
        /// </summary>
        private void InitServices()
        {
            settingsManager = new SettingsManager(moduleId, serviceName, Array.Empty<string>());
            settingsManager.Init();
            subscriptions.Push(settingsManager);
            LogSenderProvider.Init(settingsManager);

            orderChangeNotificationManager = new OrderChangeNotificationManager();
            orderChangeNotificationManager.Init();
            subscriptions.Push(orderChangeNotificationManager);

            troubleManager = new TroubleManager(settingsManager);
            subscriptions.Push(troubleManager);

            remoteCommandManager = new RemoteCommandManager(settingsManager);
            subscriptions.Push(remoteCommandManager);

            ordersSessionsManager = new OrdersSessionsManager();
            subscriptions.Push(ordersSessionsManager);

            // Not pushed onto subscriptions, so Dispose never touches it; the websocket is handed
            // this factory in the constructor.
            commandHandlerFactory = new CommandHandlerFactory(settingsManager, orderChangeNotificationManager, troubleManager, ordersSessionsManager);

            orgActivationManager = new OrganizationActivationManager(settingsManager, moduleId, serviceName);
            subscriptions.Push(orgActivationManager);

            billChequePrinter = new BillChequePrinter(orgActivationManager);
            billChequePrinter.Init();
            subscriptions.Push(billChequePrinter);

            cashChequePrinter = new CashChequePrinter(orgActivationManager);
            cashChequePrinter.Init();
            subscriptions.Push(cashChequePrinter);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject can be any object, so the cast may give null; in that case the event
            // args themselves are interpolated into the message.
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                _logger.Error("Unhandled exception in plugin", ex);
            }
            else
            {
                _logger.Error($"Unhandled exception in plugin: {e}");
            }
        }
    }
}
