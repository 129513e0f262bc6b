/*
 * Extends ILog so Info, Warn and Error messages carry the calling member's name in brackets, which
 * the compiler supplies through CallerMemberName unless a caller argument is passed explicitly. An
 * empty caller sends the message through without a prefix.
 */
using System.Runtime.CompilerServices;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    internal static class PluginLogExtensions
    {
        public static void SignedInfo(this ILog log, string message, [CallerMemberName] string caller = "")
        {
            // For example, called from Pay with message "done", this logs "[Pay] done".
            if (string.IsNullOrEmpty(caller))
            {
                log.Info(message);
            }
            else
            {
                log.Info($"[{caller}] {message}");
            }
        }

        public static void SignedWarn(this ILog log, string message, [CallerMemberName] string caller = "")
        {
            if (string.IsNullOrEmpty(caller))
            {
                log.Warn(message);
            }
            else
            {
                log.Warn($"[{caller}] {message}");
            }
        }

        public static void SignedWarn(this ILog log, string message, System.Exception ex, [CallerMemberName] string caller = "")
        {
            if (string.IsNullOrEmpty(caller))
            {
                log.Warn(message);
            }
            else
            {
                // The exception is folded into the text through its ToString after ". " instead of
                // being passed to Warn separately.
                log.Warn($"[{caller}] {message}. {ex}");
            }
        }

        /// <summary>
        /// A null ex picks the message-only Error overload; otherwise the exception goes to Error
        /// as its second argument.
        /// </summary>
        public static void SignedError(this ILog log, string message, System.Exception ex = null, [CallerMemberName] string caller = "")
        {
            if (string.IsNullOrEmpty(caller))
            {
                if (ex == null)
                {
                    log.Error(message);
                }
                else
                {
                    log.Error(message, ex);
                }
            }
            else
            {
                if (ex == null)
                {
                    log.Error($"[{caller}] {message}");
                }
                else
                {
                    log.Error($"[{caller}] {message}", ex);
                }
            }
        }
    }
}
