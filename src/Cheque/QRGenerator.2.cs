using System;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Properties;

namespace Brarovo.Front.Api.MiriZo.Cheque
{
    public static class QRGenerator
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(QRGenerator));

        /// <summary>
        /// Builds the QR block from the endpoint template by replacing placeholders with the
        /// order's data.
        /// </summary>
        public static ShortenedChequeExtensions GetQR(Guid orderId)
        {
            var endpoint = Settings.Default.qrEndpointTemplate;

            var order = PluginContext.Operations.GetOrderById(orderId);

            // With no table, Replace gets null for the value, and the placeholder is removed.
            endpoint = endpoint.Replace("{tableId}", order.Tables.FirstOrDefault()?.Id.ToString());
            endpoint = endpoint.Replace("{tableNumber}", order.Tables.FirstOrDefault()?.Number.ToString());
            endpoint = endpoint.Replace("{cashboxOrderId}", order.Id.ToString());
            // Takes the part after the first underscore of the waiter name; for "Anna_123_x" it is
            // "123". With no underscore the placeholder is emptied.
            endpoint = endpoint.Replace("{tipsQrCode}", order.Waiter?.Name.Contains("_") == true ? order.Waiter.Name.Split('_')[1] : "");

            var doc = new XElement("doc");
            var qrcode = new XElement("qrcode", endpoint);
            _logger.SignedInfo($"Printing QR {endpoint}");
            // The size attribute is in millimetres, as the setting name says.
            qrcode.SetAttributeValue("size", Settings.Default.qrSizeMm);
            doc.Add(qrcode);

            // The label is added only when it is configured.
            if (!string.IsNullOrEmpty(Settings.Default.qrTextLabel))
            {
                // The qrTextSize setting is used as an element name, so it must be a valid XML
                // name or XElement throws.
                var qrText = new XElement(Settings.Default.qrTextSize);
                qrText.Add(new XElement("center", Settings.Default.qrTextLabel));
                doc.Add(qrText);
            }

            return new ShortenedChequeExtensions()
            {
                AfterCheque = doc
            };
        }
    }
}
