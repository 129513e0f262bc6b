namespace Brarovo.Front.Api.MiriZo.Consts
{
    public static class PluginErrorCodes
    {
        #region Ошибки плагина
        /// <summary>
        /// These values are error codes meant to be compared by value, so renaming a string changes
        /// what callers see.
        /// </summary>
        public const string INVALID_INPUT = "INVALID_INPUT";
        public const string ORDER_NOT_FOUND = "ORDER_NOT_FOUND";
        public const string PAYMENT_ERROR = "PAYMENT_ERROR";
        public const string INTERNAL_ERROR = "INTERNAL_ERROR";
        public const string ORDER_ALREADY_CLOSED = "ORDER_ALREADY_CLOSED";
        public const string PAYMENT_TYPE_NOT_FOUND = "PAYMENT_TYPE_NOT_FOUND";
        #endregion
        public const string DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED = "DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED";

        public const string PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY = "PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY";
        public const string ORDER_CLOSED = "ORDER_CLOSED";
        public const string ORDER_DELETED = "ORDER_DELETED";
        public const string ORDER_BLOCKED = "ORDER_BLOCKED";
        public const string SUM_IS_GREATER = "SUM_IS_GREATER";
        public const string ORDER_HAS_ANOTHER_PAYMENTS = "ORDER_HAS_ANOTHER_PAYMENTS";
    }
}
