using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Properties;

namespace Brarovo.Front.Api.MiriZo.Cheque
{
    public class BillChequePrinter : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(BillChequePrinter));

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public BillChequePrinter()
        {
        }

        public void Init()
        {
            // Each subscription is kept so Dispose can detach from the notification.
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(id => BillCheque(id)));
        }

        private Api.Data.Cheques.ChequeExtensions BillCheque(Guid orderId)
        {
            try
            {
                _logger.SignedInfo($"Order: {orderId}, printOnFiscalCheque: {Settings.Default.printOnPrecheque}");

                if (!Settings.Default.printOnPrecheque)
                {
                    return null;
                }
                // ReferenceLoopHandling.Ignore keeps the section's back-references from making
                // serialization throw; with no order, table or section, "{}" is logged.
                _logger.SignedInfo($"Section: {JsonConvert.SerializeObject(PluginContext.Operations.GetOrderById(orderId)?.Tables?.FirstOrDefault()?.RestaurantSection ?? new object(), new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                })}");

                // Null here means no QR block, and the bill prints unchanged.
                var result = QRGenerator.GetQR(orderId)?.AfterCheque;

                // The QR goes after the footer of the bill.
                return result != null ? new Api.Data.Cheques.ChequeExtensions() { AfterFooter = result } : null;
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e);
            }

            return null;
        }

        public void Dispose()
        {
            // Subscriptions are disposed in the reverse order of their creation.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
    }
}
