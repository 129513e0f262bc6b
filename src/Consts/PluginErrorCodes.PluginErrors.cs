/*
 * Defines plugin error codes as string constants in one part of a partial class, each value
 * spelled exactly like its constant's name.
 */
namespace Brarovo.Front.Api.MiriZo.Consts
{
    public static partial class PluginErrorCodes
    {
        #region Ошибки плагина
        public const string INVALID_INPUT = "INVALID_INPUT";
        public const string INTERNAL_ERROR = "INTERNAL_ERROR";
        public const string ORDER_ALREADY_CLOSED = "ORDER_ALREADY_CLOSED";
        public const string PAYMENT_TYPE_NOT_FOUND = "PAYMENT_TYPE_NOT_FOUND";
        #endregion
    }
}
