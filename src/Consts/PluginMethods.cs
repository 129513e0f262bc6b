namespace Brarovo.Front.Api.MiriZo.Consts
{
    /// <summary>
    /// Method identifiers matched by their exact string value. The log and health names are upper
    /// snake case while the order methods are camelCase, so keep each value exactly as written.
    /// </summary>
    public static class PluginMethods
    {
        /// <summary>
        /// API method to get log for current day
        /// </summary>
        public const string GET_LOG = "GET_LOG";

        /// <summary>
        /// API method to get log for current day to text
        /// </summary>
        public const string GET_LOG_TEXT = "GET_LOG_TEXT";

        /// <summary>
        /// API method health check
        /// </summary>
        public const string HEALTH_CHECK = "HEALTH_CHECK";

        /// <summary>
        /// Method of plugin for get orders list
        /// </summary>
        public const string GET_ORDERS = "getOrders";
        
        /// <summary>
        /// Method of plugin for get order info
        /// </summary>
        public const string GET_ORDER_INFO = "getOrderInfo";
        
        /// <summary>
        /// Method of plugin for get tables
        /// </summary>
        public const string GET_TABLES = "getTables";
        
        /// <summary>
        /// Method of plugin for cancel split order
        /// </summary>
        public const string CANCEL_SPLIT_ORDER = "cancelSplitOrder";
        
        /// <summary>
        /// Events from plugin to terminal for print receipt
        /// </summary>
        public const string PRINT_FISCAL_RECEIPT = "printFiscalReceipt";
        
        /// <summary>
        /// Method of plugin for split order
        /// </summary>
        public const string SPLIT_ORDER = "splitOrder";
        
        /// <summary>
        /// Method of plugin for pay order
        /// </summary>
        public const string PAY_ORDER = "payOrder";
        
        /// <summary>
        /// Method of plugin for lock order
        /// </summary>
        public const string LOCK_ORDER = "lockOrder";

        /// <summary>
        /// Method of plugin for unlock order
        /// </summary>
        public const string UNLOCK_ORDER = "unlockOrder";

        /// <summary>
        /// Method of plugin for terminal groups
        /// </summary>
        public const string GET_TERMINAL_GROUPS = "getTerminalGroups";

        /// <summary>
        /// Method of plugin for applying settings to Front
        /// </summary>
        public const string APPLY_SETTINGS = "applySettings";

        /// <summary>
        /// Method of plugin for updating QR display terminal settings
        /// </summary>
        public const string UPDATE_QR_DISPLAY_SETTINGS = "updateQrDisplaySettings";
    }
}
