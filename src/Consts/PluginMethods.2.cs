namespace Brarovo.Front.Api.MiriZo.Consts
{
    public static class PluginMethods
    {
        public const string GET_LOG = "GET_LOG";
        public const string GET_LOG_TEXT = "GET_LOG_TEXT";
        public const string HEALTH_CHECK = "HEALTH_CHECK";
        
        //методы из оригинального плагина:
        public const string GET_ORDERS = "getOrders";
        public const string GET_ORDER_INFO = "getOrderInfo";
        public const string GET_TABLES = "getTables";
        public const string CANCEL_SPLIT_ORDER = "cancelSplitOrder";
        public const string PRINT_FISCAL_RECEIPT = "printFiscalReceipt";
        public const string SPLIT_ORDER = "splitOrder";
        public const string PAY_ORDER = "payOrder";
        public const string LOCK_ORDER = "lockOrder";
        public const string UNLOCK_ORDER = "unlockOrder";
    }
}
