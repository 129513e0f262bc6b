/*
 * The short ILog overloads forward to the full Info, Warn and Error methods with no method name.
 * Those full methods build the text through Format and send it to PluginContext.Log, so that log
 * must be set before any logger writes.
 */
using System;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.MiriZo.Logger
{
    /// <summary>
    /// Writes through the host's log. Each line starts with "[name.method]" and, for the order
    /// forms, the order.
    /// </summary>
    public class PluginLogger : ILog
    {
        private readonly string name;

        public PluginLogger(string name)
        {
            this.name = name;
        }

        public void Info(string message) => Info(message, null);

        public void Warn(string message) => Warn(message, null, null);

        public void Error(string message) => Error(message, null, null);

        public void Error(string message, Exception exception) => Error(message, exception, null);

        public void Info(string message, string methodName)
        {
            PluginContext.Log.Info(Format(message, methodName));
        }

        public void Warn(string message, Exception ex = null, string methodName = null)
        {
            // Warn appends the exception's ToString after a period instead of passing the
            // exception, because the host's Warn takes only a string.
            PluginContext.Log.Warn(ex == null ? Format(message, methodName) : $"{Format(message, methodName)}. {ex}");
        }

        public void Error(string message, Exception e = null, string methodName = null)
        {
            // Without an exception, the single-argument host Error is used, so a null exception is
            // never passed on.
            if (e == null)
                PluginContext.Log.Error(Format(message, methodName));
            else
                PluginContext.Log.Error(Format(message, methodName), e);
        }

        /// <summary>
        /// CallerMemberName fills in the calling member, so a bare call from Init logs "[name.Init]
        /// Called".
        /// </summary>
        public void InfoCallerOnly([CallerMemberName] string methodName = null) => Info("Called", methodName);

        public void InfoOrder(string message, IOrder order, string methodName = null) =>
            Info(OrderPrefix(order.Id, order.Number) + message, methodName);

        public void InfoOrder(string message, Guid orderId, string methodName = null) =>
            Info(OrderPrefix(orderId, null) + message, methodName);

        public void ErrorOrder(string message, IOrder order, Exception e, string methodName = null) =>
            Error(OrderPrefix(order.Id, order.Number) + message, e, methodName);

        public void ErrorOrder(string message, Guid orderId, Exception e, string methodName = null) =>
            Error(OrderPrefix(orderId, null) + message, e, methodName);

        private static string OrderPrefix(Guid id, int? number) =>
            number == null ? $"Order {id}: " : $"Order {number} ({id}): ";

        private string Format(string message, string methodName) =>
            string.IsNullOrEmpty(methodName) ? $"[{name}] {message}" : $"[{name}.{methodName}] {message}";
    }
}
