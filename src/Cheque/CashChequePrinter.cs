/*
 * Adds a QR block to the fiscal cheque whenever the host raises its cash-cheque notification. Init
 * subscribes CashChequePrinting and stacks the handle, and Dispose releases every stacked handle.
 * The handler applies the same settings-and-activation gate as the bill printer, with its own flag
 * and codes. It then returns QRGenerator's result directly as the cheque extension.
 */
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.OrganizationActivation;
using Brarovo.Front.Api.MiriZo.Properties;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MiriZo.Cheque
{
    public class CashChequePrinter : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CashChequePrinter));
        private readonly OrganizationActivationManager orgActivationManager;
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public CashChequePrinter(OrganizationActivationManager organizationActivationManager)
        {
            orgActivationManager = organizationActivationManager;
        }

        public void Init()
        {
            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting));
        }

        private ShortenedChequeExtensions CashChequePrinting(Guid orderId)
        {
            try
            {
                // When qrSurfaceCode is -1, printOnFiscalCheque decides. Otherwise codes 2 and 3
                // allow it, so code 3 puts the QR on both bill and fiscal cheque.
                var allow = Settings.Default.qrSurfaceCode == -1 ? 
                    Settings.Default.printOnFiscalCheque : 
                    Settings.Default.qrSurfaceCode == 2 || Settings.Default.qrSurfaceCode == 3;

                _logger.Info($"CashChequePrinting {orderId}, printOnFiscalCheque: {Settings.Default.printOnFiscalCheque}, qrSurfaceCode: {Settings.Default.qrSurfaceCode}, printOnFiscalCheque: {allow}, activation: {orgActivationManager?.Status.ToString() ?? "<NULL>"}", nameof(CashChequePrinting));
                if (!allow || orgActivationManager?.Status != OrganizationActivation.Enum.OrganizationActivationStatus.ACTIVATE)
                {
                    return null;
                }

                // The order is fetched only to pass its Id on. Any exception from the lookup or
                // from building the QR ends in the catch below.
                var order = PluginContext.Operations.GetOrderById(orderId);
                return QRGenerator.GetQR(order.Id);
            }
            catch (Exception e)
            {
                // Failures are logged and null is returned, so the fiscal cheque prints without
                // the QR rather than failing.
                _logger.Error("Error on print fiscal cheque", e, nameof(CashChequePrinting));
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
