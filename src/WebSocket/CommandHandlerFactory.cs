/*
 * Maps the plugin method name of a websocket request to its handler. All handlers are built once
 * in the constructor from the host's restaurant and terminal-group ids and the managers passed in,
 * and GetHandler is a plain dictionary lookup with no fallback.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Orders;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.Troubles;
using Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers;

namespace Brarovo.Front.Api.MiriZo.WebSocket
{
    // фабрика, иницилизирует все обработчики команд
    public class CommandHandlerFactory
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CommandHandlerFactory));
        private readonly SettingsManager settingsManager;
        private readonly OrderChangeNotificationManager orderChangeNotificationManager;
        private readonly TroubleManager troubleManager;
        private readonly OrdersSessionsManager ordersSessionsManager;

        private readonly string organizationId;
        private readonly string terminalId;
        private readonly string crmId;
        private readonly string restarauntId;

        /// <summary>
        /// Filled only by InitHandlers in the constructor; keys use the default ordinal,
        /// case-sensitive comparison, so a request's pluginMethod must match a PluginMethods value
        /// exactly.
        /// </summary>
        private readonly Dictionary<string, IWebSocketCommandHandler> handlers = new Dictionary<string, IWebSocketCommandHandler>();

        public CommandHandlerFactory(SettingsManager settingsManager, OrderChangeNotificationManager orderChangeNotificationManager, TroubleManager troubleManager, OrdersSessionsManager ordersSessionsManager)
        {
            _logger.InfoCallerOnly();

            // Проставляем orgId, crmId и restarauntId. Комбинация этих трех полей уникальна и нигде больше не встречается
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            // With no host restaurant, crmId and organizationId above are null, and every handler
            // receives that null crmId.
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            restarauntId = RestarauntIdBuilder.Build(organizationId, terminalId, crmId);

            this.settingsManager = settingsManager;
            this.orderChangeNotificationManager = orderChangeNotificationManager;
            this.troubleManager = troubleManager;
            this.ordersSessionsManager = ordersSessionsManager;
            // Runs last so the handlers get crmId and the managers already assigned above.
            InitHandlers();
        }

        // Регистрация обработчиков
        private void InitHandlers()
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so two PluginMethods
            // constants with the same value make the constructor fail.
            handlers.Add(PluginMethods.GET_LOG, new GetLogCommandHandler(crmId));
            handlers.Add(PluginMethods.GET_LOG_TEXT, new GetLogTextCommandHandler(crmId));
            handlers.Add(PluginMethods.HEALTH_CHECK, new HealthCheckCommandHandler(crmId));

            handlers.Add(PluginMethods.GET_ORDERS, new GetOrdersCommandHandler(crmId));
            handlers.Add(PluginMethods.GET_ORDER_INFO, new GetOrderInfoCommandHandler(orderChangeNotificationManager, crmId));
            handlers.Add(PluginMethods.GET_TABLES, new GetTablesCommandHandler(crmId));
            handlers.Add(PluginMethods.CANCEL_SPLIT_ORDER, new CancelSplitOrderCommandHandler(ordersSessionsManager, crmId));
            // One instance is registered under three method names, so pay, split and
            // fiscal-receipt requests all reach the same object and share whatever state it keeps.
            var payOrSplitCommandHandler = new PayOrSplitOrFiscalOrderCommandHandler(ordersSessionsManager, crmId);
            handlers.Add(PluginMethods.PRINT_FISCAL_RECEIPT, payOrSplitCommandHandler);
            handlers.Add(PluginMethods.SPLIT_ORDER, payOrSplitCommandHandler);
            handlers.Add(PluginMethods.PAY_ORDER, payOrSplitCommandHandler);
            handlers.Add(PluginMethods.LOCK_ORDER, new LockOrderCommandHandler(ordersSessionsManager, crmId));
            handlers.Add(PluginMethods.UNLOCK_ORDER, new UnlockOrderCommandHandler(ordersSessionsManager, crmId));

            handlers.Add(PluginMethods.GET_TERMINAL_GROUPS, new GetTerminalGroupsCommandHandler(ordersSessionsManager, crmId));

            handlers.Add(PluginMethods.APPLY_SETTINGS, new ApplySettingsCommandHandler(crmId));
            handlers.Add(PluginMethods.UPDATE_QR_DISPLAY_SETTINGS, new UpdateQrDisplaySettingsCommandHandler(crmId));
        }

        public IWebSocketCommandHandler GetHandler(WebSocketRequest request)
        {
            // A null pluginMethod makes TryGetValue throw ArgumentNullException; an unknown one is
            // logged and null is returned, so callers must check for null before use.
            if (!handlers.TryGetValue(request.pluginMethod, out var handler))
            {
                _logger.Error($"Handler for method {request.pluginMethod} not found");
                return null;
            }

            return handler;
        }
    }
}
