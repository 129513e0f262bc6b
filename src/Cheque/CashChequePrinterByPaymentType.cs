/*
 * Adds a QR block to the host's cash cheque for orders paid with the configured payment type. Init
 * subscribes CashChequePrinting to the host's cash-cheque notification and keeps the subscription
 * on a stack. Dispose pops and disposes every kept subscription, so the handler runs only between
 * Init and Dispose. The handler returns null, which adds nothing to the cheque, when printing on
 * the fiscal cheque is off, when no payment matches, or when anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Properties;

namespace Brarovo.Front.Api.MiriZo.Cheque
{
    public class CashChequePrinter : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CashChequePrinter));

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public CashChequePrinter()
        {
        }

        public void Init()
        {
            // Each subscription is kept so Dispose can detach from the notification.
            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting));
        }

        private ShortenedChequeExtensions CashChequePrinting(Guid orderId)
        {
            try
            {
                _logger.SignedInfo($"CashChequePrinting {orderId}, printOnFiscalCheque {Settings.Default.printOnFiscalCheque}");

                if (!Settings.Default.printOnFiscalCheque)
                {
                    return null;
                }

                var order = PluginContext.Operations.GetOrderById(orderId);

                // The QR is added only when at least one payment's type name equals the configured
                // payment_type.
                if (!order.Payments.Any(x => x.Type.Name == Settings.Default.payment_type))
                {
                    return null;
                }

                return QRGenerator.GetQR(order.Id);
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e);
            }

            return null;
        }

        public void Dispose()
        {
            // This loop drains the stack, so a second Dispose finds it empty and does nothing.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
    }
}
