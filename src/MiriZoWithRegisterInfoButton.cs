/*
 * A cash-front plugin that builds its settings, order, cheque-printer and trouble services at
 * construction, then opens a websocket connection that uses them. It also adds a plugins-menu
 * button that asks the socket for register info, and starts a timer that watches the connection.
 * Each disposable it creates is pushed onto one stack, and Dispose pops them in reverse order of
 * creation. The constructor's order matters: the stack must exist before InitServices pushes into
 * it, and the services must exist before the Websocket is built from them. The timer callback
 * reconnects when the socket is not open or settings report a different server address.
 */
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.MiriZo.Cheque;
using Brarovo.Front.Api.MiriZo.Extensions;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Orders;
using Brarovo.Front.Api.MiriZo.Ping;
using Brarovo.Front.Api.MiriZo.RemoteCommands;
using Brarovo.Front.Api.MiriZo.Troubles;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;

namespace Brarovo.Front.Api.MiriZo
{
    /// <summary>
    /// Плагин сбербанк чаевых
    /// </summary>
    [PluginLicenseModuleId(moduleId)]
    public class MiriZo : IFrontPlugin, IDisposable
    {
        #region Fields

        /// <summary>
        /// Логгер
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(MiriZo));

        /// <summary>
        /// Подписки
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Сокет
        /// </summary>
        private Websocket socket;

        /// <summary>
        /// Модуль id
        /// </summary>
        internal const int moduleId = 21093018;

        /// <summary>
        /// Название сервиса
        /// </summary>
        private static string serviceName = "Brarovo.Front.Api.MiriZo";

        /// <summary>
        /// Название плагина
        /// </summary>
        internal static readonly string PluginName = "JaltarioTips";

        /// <summary>
        /// Принтер для чека "Чаевые"
        /// </summary>
        private BillChequePrinter billChequePrinter;

        /// <summary>
        /// Принтер для варианта обычнного кассового чека
        /// </summary>
        private CashChequePrinter cashChequePrinter;

        /// <summary>
        /// Менеджер заказов
        /// </summary>
        private OrdersManager ordersManager;

        /// <summary>
        /// Менеджер настроек
        /// </summary>
        private Setting.SettingsManager settingsManager;

        /// <summary>
        /// Менеджер отчета по сессии
        /// </summary>
        private SessionReport.SessionReportManager sessionReportManager;

        /// <summary>
        /// Менеджер проблем
        /// </summary>
        private TroubleManager troubleManager;

        /// <summary>
        /// Менеджер пингов
        /// </summary>
        private PingManager pingManager;

        /// <summary>
        /// Менеджер удалённых команд
        /// </summary>
        private RemoteCommandManager remoteCommandManager;

        /// <summary>
        /// Версия плагина
        /// </summary>
        public static string FileVersion = string.Empty;
        #endregion

        /// <summary>
        /// Освобождает ресурсы
        /// </summary>
        public void Dispose()
        {
            // Removes the handler the constructor attached, so the application domain stops
            // calling into this instance after disposal.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            // Popping reverses push order: the timer goes first, then the menu button, the socket,
            // the trouble manager, both cheque printers and the orders manager, and the settings
            // manager goes last.
            while (subscriptions.Count > 0) {
                subscriptions.Pop().Dispose();
            }
        }

        /// <summary>
        /// Тип оплаты плагина
        /// </summary>
        public static IPaymentType PaymentType {
            // Looked up again on every access. Gives null when no payment type is registered under
            // the key "JaltarioTipsPayment".
            get => PluginContext.Operations.GetPaymentTypes().FirstOrDefault(x => PluginContext.Operations.GetPaymentSystemKey(x) == "JaltarioTipsPayment");
        }
       
        /// <summary>
        /// Конструктор
        /// </summary>
        public MiriZo()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            subscriptions = new Stack<IDisposable>();
            // FileVersion is static, so each construction overwrites it with the file version of
            // the assembly file on disk.
            FileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            // Must follow the stack's creation, because every service is pushed onto it as it is
            // created.
            InitServices();
            Setting.SettingsManager.CheckSettingsFile();

            // The socket takes the settings, orders and trouble managers, so it can only be built
            // after InitServices has filled those fields.
            socket = new Websocket(settingsManager, ordersManager, troubleManager);
            ConnectToWebsocket();

            // The returned subscription is pushed so that Dispose removes the menu button again.
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Сбер.Чаевые", GetRegisterInfo));
            Helpers.Signature.SignatureHelper.GenerateSignature("TEST");
            Helpers.Signature.SignatureHelper.VerifySignature("B7C2pDPPFXth1qmvG5ngmos9Q6+RaRMs+J7IZsq0gJndn30n3L/yyEc0szd1aXoX72hHyYxhrMZt/LHBiS9LqE5poTLlO7IjE5Qz3WM1+PaU+3T5qJ63nqfaBxiISgg0Kn85YpZ4w44ucqoAyN9tJDr1Wyiw3cJLq3l1+cGBik8T+4L9ADI+fDnxiLAeVaQWzRgCLqtAo4SKeDZeeXEQz24F6hotAAz7dMs3Szf7gmRo5Vqp8IO+B6iVaB4f4egIPb+K8U5kS6ojYWwiSZCgMgto+8FY4nlfv25hyZZZVm8itSVg1AZAwlimH16Dr373i9AGE1asZsnS8Zfz4JMS6g==", "{\"id\":\"C976D8DD-ECC1-D6E3-0660-A42E22E95B09\",\"pluginName\":\"DrasarenPlugin\",\"pluginMethod\":\"getOrders\",\"organizationId\":\"1\",\"terminalId\":\"1\",\"pluginModuleId\":\"21016318\",\"timeout\":5,\"data\":{\"tableId\":\"e8c989bd-fc93-4560-b910-91adf5010fab\",\"withClosed\":false}}");

            // The first check runs 60 seconds after construction and then every 15 seconds. Pushed
            // last, the timer is the first thing Dispose releases.
            subscriptions.Push(new Timer(CheckAndReconnectWebSocket, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(15)));
        }

        /// <summary>
        /// Подключается к websocket
        /// </summary>
        private void ConnectToWebsocket()
        {
            // The connect task is not awaited, so construction goes on while the connection is
            // being made, and any failure goes to LogExceptions. The socket is pushed even if
            // connecting fails, so Dispose still releases it.
            socket.InitSocketAsync().LogExceptions();
            subscriptions.Push(socket);
        }

        /// <summary>
        /// Проверяет состояние соединения с сокетом и при необходимости переподключается
        /// </summary>
        /// <param name="state"></param>
        private void CheckAndReconnectWebSocket(object state)
        {
            // Runs on a timer thread, where an escaping exception would be unhandled, so every
            // failure is logged here instead.
            try
            {
                var socketState = socket.State;
                _logger.SignedInfo("Socket state is " + socketState, nameof(CheckAndReconnectWebSocket));

                var newServer = settingsManager.GetAndUpdateWebSocketServerAddress();
                bool isNewServerAvailable = false;
                // A null or empty address, or the one already in use, means no switch. For
                // example, if the socket is on server A and settings now return B, it reconnects
                // even while the connection is open.
                if (!string.IsNullOrEmpty(newServer) && newServer != socket.Server)
                {
                    _logger.SignedInfo("Переключаем на новый сервер", nameof(CheckAndReconnectWebSocket));
                    isNewServerAvailable = true;
                }

                bool shouldReconnect = socket.State != WebSocketState.Open;
                if (isNewServerAvailable || shouldReconnect)
                {
                    // Starts at most one reconnect per tick, even when both conditions hold. As in
                    // the constructor, the task is not awaited.
                    socket.InitSocketAsync().LogExceptions();
                }

                // The callback is sent only when the connection was not open, not on a plain
                // server switch. It is called straight after the reconnect starts, not after it
                // finishes.
                if(shouldReconnect)
                {
                    socket.SendCallbackIfRequired();
                }
            }
            catch(Exception e)
            {
                _logger.SignedError("Error", e, nameof(CheckAndReconnectWebSocket));
            }
        }

        /// <summary>
        /// Инициализирует сервисы плагина
        /// </summary>
        private void InitServices()
        {
            // The settings manager is created first because TroubleManager takes it, and the stack
            // releases it last. Each service is pushed only after its Init returns, so a service
            // whose Init throws is never pushed.
            settingsManager = new Setting.SettingsManager(moduleId, serviceName);
            settingsManager.Init();
            subscriptions.Push(settingsManager);

            ordersManager = new OrdersManager();
            ordersManager.Init();
            subscriptions.Push(ordersManager);

            billChequePrinter = new BillChequePrinter();
            billChequePrinter.Init();
            subscriptions.Push(billChequePrinter);

            cashChequePrinter = new CashChequePrinter();
            cashChequePrinter.Init();
            subscriptions.Push(cashChequePrinter);

            troubleManager = new TroubleManager(settingsManager);
            // Unlike the other services, TroubleManager gets no Init call here.
            subscriptions.Push(troubleManager);
        }

        /// <summary>
        /// Получить информацию по регистру
        /// </summary>
        /// <param name="ctx"></param>
        private void GetRegisterInfo((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            // The menu context with its view manager and printer is not used; the request goes
            // only through the socket.
            socket.GetRegisterInfo();
        }

        /// <summary>
        /// Событие на возникновение необработанного исключения
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This only logs the event; the handler does not stop the runtime from ending the
            // process for an unhandled exception.
            _logger.SignedError(e.ToString(), null, nameof(CurrentDomain_UnhandledException));            
        }
    }
}
