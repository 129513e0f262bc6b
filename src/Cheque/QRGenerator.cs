/*
 * Builds the printable QR block that both cheque printers attach. GetQR fills the configured
 * endpoint template with several values: the order's first table id and number, the order id, an
 * institution id, and a tip code taken from the waiter's name. It then wraps the URL in a "doc"
 * element holding an optional header, a qrcode element sized from settings, and an optional
 * footer. It returns null only when the template is blank.
 */
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Extensions;
using Brarovo.Front.Api.MiriZo.Properties;
using System.Linq;
using System.Xml.Linq;
using System;

namespace Brarovo.Front.Api.MiriZo.Cheque
{
    public static class QRGenerator
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(QRGenerator));

        public static ShortenedChequeExtensions GetQR(Guid orderId)
        {
            var url = Settings.Default.qrEndpointTemplate;
            if (string.IsNullOrWhiteSpace(url))
            {
                _logger.InfoOrder("qrEndpointTemplate is empty. Return null", orderId, nameof(GetQR));
                return null;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);
            // With no tables, FirstOrDefault gives null, and String.Replace with a null
            // replacement removes the placeholder entirely.
            url = url.Replace("{tableId}", order.Tables.FirstOrDefault()?.Id.ToString());
            url = url.Replace("{tableNumber}", order.Tables.FirstOrDefault()?.Number.ToString());
            url = url.Replace("{cashboxOrderId}", order.Id.ToString());
            // The institution id is applied only when configured, either into its placeholder or
            // by overwriting the template's last path segment.
            if (!string.IsNullOrEmpty(Settings.Default.drasarenRestInstitutionId))
            {
                if (url.Contains("{drasarenRestInstitutionId}"))
                {
                    url = url.Replace("{drasarenRestInstitutionId}", Settings.Default.drasarenRestInstitutionId);
                }
                else
                {
                    // With no placeholder, the last non-empty path segment before "?" is taken as
                    // the code and every occurrence of it is replaced. For example, "a/b/abc?x=1"
                    // and "a/b/abc/?x=1" give "abc".
                    var drasarenCode = url.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Last();
                    _logger.InfoOrder("DrasaRen code was " + drasarenCode + "; drasaren code is " + Settings.Default.drasarenRestInstitutionId, order, nameof(GetQR));

                    url = url.Replace(drasarenCode, Settings.Default.drasarenRestInstitutionId);
                }
            }
            // The tip code is the text between the first and second underscore of the waiter's
            // name, so "A_42_x" gives "42". With no waiter, or a name without "_", the placeholder
            // becomes empty.
            url = url.Replace("{tipsQrCode}", order.Waiter?.Name.Contains("_") ?? false ? order.Waiter.Name.Split('_')[1] : "");

            var after = new XElement("doc");

            if (!string.IsNullOrEmpty(Settings.Default.qrHeaderText))
            {
                // qrTextSize is used as an element name, so it must be a valid XML name, otherwise
                // the XName conversion throws.
                var headerNode = new XElement(Settings.Default.qrTextSize);
                headerNode.Add(new XElement("center", Settings.Default.qrHeaderText));
                after.Add(headerNode);
            }

            var qrCode = new XElement("qrcode", url);
            _logger.InfoOrder("Printing QR " + url, order, nameof(GetQR));
            // The size attribute comes straight from qrSizeMm, without any conversion.
            qrCode.SetAttributeValue("size", Settings.Default.qrSizeMm);
            after.Add(qrCode);

            // The footer is added when either text is set, and serviceName takes precedence over
            // qrTextLabel.
            if (!string.IsNullOrEmpty(Settings.Default.qrTextLabel) || !string.IsNullOrEmpty(Settings.Default.serviceName))
            {
                var footerNode = new XElement(Settings.Default.qrTextSize);
                footerNode.Add(new XElement("center", string.IsNullOrEmpty(Settings.Default.serviceName) ? Settings.Default.qrTextLabel : Settings.Default.serviceName));
                after.Add(footerNode);
            }
            
            return new ShortenedChequeExtensions
            {
                AfterCheque = after
            };
        }
    }
}
