/*
 * Holds the string error codes the plugin reports. The ERR_-prefixed setup and terminal errors
 * come first, followed by order, table, lock, item and payment errors. Each value equals its
 * constant's name except ORDER_CLOSED. Being const fields, the values are copied into the code
 * that uses them at build time, so changing one needs that code rebuilt.
 */
namespace Brarovo.Front.Api.MiriZo.Consts
{
    public static partial class PluginErrorCodes
    {
        public const string ERR_CRM_NOT_FOUND = "ERR_CRM_NOT_FOUND";
        public const string ERR_TG_NOT_FOUND = "ERR_TG_NOT_FOUND";
        public const string ERR_SETTINGS_APPLY_FAILED = "ERR_SETTINGS_APPLY_FAILED";
        public const string ERR_QR_DISPLAY_UPDATE_FAILED = "ERR_QR_DISPLAY_UPDATE_FAILED";

        public const string ORDER_BLOCKED = "ORDER_BLOCKED";
        public const string ORDER_NOT_FOUND = "ORDER_NOT_FOUND";
        public const string TABLE_NOT_FOUND = "TABLE_NOT_FOUND";
        public const string INVALID_PAYLOAD_FORMAT = "INVALID_PAYLOAD_FORMAT";
        public const string HALL_PLAN_UNAVAILABLE = "HALL_PLAN_UNAVAILABLE";
        public const string ORDER_ID_INVALID = "ORDER_ID_INVALID";
        public const string INVALID_TABLE_STATE = "INVALID_TABLE_STATE";
        public const string ORDER_ALREADY_LOCKED = "ORDER_ALREADY_LOCKED";
        public const string LOCK_DURATION_TOO_LONG = "LOCK_DURATION_TOO_LONG";
        public const string ORDER_NOT_LOCKED = "ORDER_NOT_LOCKED";
        public const string AMOUNT_MISMATCH_ITEMS = "AMOUNT_MISMATCH_ITEMS";
        public const string DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED = "DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED";
        /// <summary>
        /// The emitted text is "ORDER_ALREADY_CLOSED", not the constant name, so anything matching
        /// on the string must use that value.
        /// </summary>
        public const string ORDER_CLOSED = "ORDER_ALREADY_CLOSED";
        public const string ITEM_NOT_FOUND_IN_ORDER = "ITEM_NOT_FOUND_IN_ORDER";
        public const string ITEM_ALREADY_PAID = "ITEM_ALREADY_PAID";
        public const string PARTIAL_PAYMENT_NOT_ALLOWED_STATUS_BILL = "PARTIAL_PAYMENT_NOT_ALLOWED_STATUS_BILL";
        public const string AMOUNT_EXCEEDS_ORDER_SUM = "AMOUNT_EXCEEDS_ORDER_SUM";
        public const string SUM_IS_GREATER = "SUM_IS_GREATER";
        public const string PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY = "PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY";
        /// <summary>
        /// PAYMENT_ERROR and UNKNOWN_ERROR carry no specific condition, unlike the codes around
        /// them.
        /// </summary>
        public const string PAYMENT_ERROR = "PAYMENT_ERROR";
        public const string UNKNOWN_ERROR = "UNKNOWN_ERROR";
        public const string PAYMENT_TYPE_NOT_SUPPORTED = "PAYMENT_TYPE_NOT_SUPPORTED";
        public const string PAYMENT_ALREADY_REGISTERED = "PAYMENT_ALREADY_REGISTERED";
        public const string ORDER_DELETED = "ORDER_DELETED";
        public const string ORDER_HAS_ANOTHER_PAYMENTS = "ORDER_HAS_ANOTHER_PAYMENTS";
    }
}
