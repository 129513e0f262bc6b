/*
 * Adds a QR block after the footer of a bill (pre-cheque) whenever the host raises its
 * bill-printing notification. Init subscribes BillCheque to that notification and keeps the
 * returned handle on a stack. Dispose pops and disposes every stacked handle, so Init must run
 * before bill QR codes are expected, and Dispose ends them. BillCheque checks settings and the
 * organization activation status, then wraps the markup built by QRGenerator as the cheque's
 * after-footer extension.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.OrganizationActivation;
using Brarovo.Front.Api.MiriZo.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.MiriZo.Cheque
{
    public class BillChequePrinter : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(BillChequePrinter));
        private readonly OrganizationActivationManager orgActivationManager;
        /// <summary>
        /// Subscription handles from Init, released in reverse order by Dispose.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public BillChequePrinter(OrganizationActivationManager organizationActivationManager)
        {
            orgActivationManager = organizationActivationManager;
        }

        public void Init()
        {
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(
                (orderId) => { return BillCheque(orderId); }));
        }

        private ChequeExtensions BillCheque(Guid orderId)
        {
            try
            {
                // When qrSurfaceCode is -1, the printOnPrecheque flag decides. Otherwise codes 1
                // and 3 allow the bill QR, so code 2 leaves bills without it.
                var allow = Settings.Default.qrSurfaceCode == -1 ? 
                    Settings.Default.printOnPrecheque : 
                    Settings.Default.qrSurfaceCode == 1 || Settings.Default.qrSurfaceCode == 3;

                _logger.Info($"Order: {orderId}, qrSurfaceCode: {Settings.Default.qrSurfaceCode}, printOnPrecheque: {allow}, activation: {orgActivationManager?.Status.ToString() ?? "<NULL>"}", nameof(BillCheque));
                // A null activation manager also yields a status unequal to ACTIVATE, so a missing
                // manager skips the QR just like a deactivated organization.
                if(!allow || orgActivationManager?.Status != OrganizationActivation.Enum.OrganizationActivationStatus.ACTIVATE)
                {
                    return null;
                }

                // Logs the first table's section as JSON. ReferenceLoopHandling.Ignore keeps
                // serialization from throwing on cyclic object graphs, and an empty object is
                // logged when the order, table or section is null.
                _logger.Info($"Section: {JsonConvert.SerializeObject(PluginContext.Operations.GetOrderById(orderId)?.Tables?.FirstOrDefault()?.RestaurantSection ?? new object(), new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", nameof(BillCheque));
                var afterCheque = QRGenerator.GetQR(orderId)?.AfterCheque;
                // Null leaves the bill unchanged; this happens when QRGenerator returns no markup,
                // for example when the endpoint template is blank.
                return afterCheque != null ? new ChequeExtensions
                {
                    AfterFooter = afterCheque
                } : null;
            }
            catch (Exception e)
            {
                // Any failure is logged and null is returned, so the bill still prints, just
                // without the QR.
                _logger.Error("Error on print pre-cheque", e, nameof(BillCheque));
            }
            return null;
        }

        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
    }
}
