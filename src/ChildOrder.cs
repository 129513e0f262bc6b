/*
 * Describes a child order with its status, integer amounts and fiscal receipt flags.
 */
using System;

namespace Brarovo.Front.Api.MiriZo
{
    public class ChildOrder
    {
        public Guid orderId { get; set; }
        public string orderNumber { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Nullable, unlike the same flag on Order, so a missing value stays distinct from false.
        /// </summary>
        public bool? fiscalReceiptBeforePaymentAllowed { get; set; }
        public bool? isFiscalReceiptPrinted { get; set; }
        public int totalAmount { get; set; }
        public int unPaid { get; set; }
        public int discountTotalAmount { get; set; }
    }
}
