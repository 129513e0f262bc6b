/*
 * Reports each closed cafe session to the payment service with the orders that used the plug-in's
 * payment type. The constructor always creates the client but subscribes to session closing only
 * when a payment type is given, so with none Dispose has only the client to release. SendReport
 * picks matching orders from all orders the host returns, sums only the matching payments per
 * order and posts the list. Any error is logged and that report is dropped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Setting;

namespace Brarovo.Front.Api.MiriZo.SessionReport
{
    /// <summary>
    /// When the host closes a cafe session, posts the session with the orders closed within it
    /// that were paid with the plug-in's payment type. Without that payment type it does nothing.
    /// </summary>
    public class SessionReportManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SessionReportManager));
        private const string relativePath = "api/session/plugin/report";

        private readonly SettingsManager settingsManager;
        private readonly PaymentServiceClient client;
        private readonly IPaymentType paymentType;
        private readonly IDisposable subscription;

        public SessionReportManager(SettingsManager settingsManager, IPaymentType paymentType)
        {
            this.settingsManager = settingsManager;
            this.paymentType = paymentType;
            client = new PaymentServiceClient(settingsManager, "SessionReport", true, new JsonSerializerSettings { Formatting = Formatting.None });
            if (paymentType == null)
            {
                _logger.Warn("Payment type is not defined. Session reports are off", methodName: ".ctor");
                return;
            }

            // Sent on a pool thread, so the host's notification does not wait on the network.
            subscription = PluginContext.Notifications.CafeSessionClosed.Subscribe(session => Task.Run(() => SendReport(session)));
        }

        private void SendReport(ICafeSession session)
        {
            try
            {
                // An order counts when its close time lies between the session's open and close
                // times, both ends included. Because a comparison with a null DateTime? is false,
                // orders with no close time never match, and none match when the session's
                // CloseTime is null.
                var orders = PluginContext.Operations.GetOrders()
                    .Where(o => o.CloseTime >= session.OpenTime && o.CloseTime <= session.CloseTime)
                    .Where(o => o.Payments.Any(p => p.Type.Id == paymentType.Id))
                    .Select(o => new
                    {
                        orderId = o.Id,
                        number = o.Number,
                        sum = o.Payments.Where(p => p.Type.Id == paymentType.Id).Sum(p => p.Sum)
                    })
                    .ToList();
                _logger.Info($"Session {session.Number}: {orders.Count} orders", nameof(SendReport));
                client.Post(UrlHelper.CombineUrl(settingsManager.Server, relativePath), new
                {
                    number = session.Number,
                    openTime = session.OpenTime,
                    closeTime = session.CloseTime,
                    orders
                });
            }
            catch (Exception e)
            {
                _logger.Error($"Error on send report of session {session.Number}", e, nameof(SendReport));
            }
        }

        public void Dispose()
        {
            // subscription is null when no payment type was given, hence the ?. operator.
            subscription?.Dispose();
            client.Dispose();
        }
    }
}
