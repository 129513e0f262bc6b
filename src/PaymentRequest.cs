/*
 * Describes a request to pay an order, with an amount, the items to pay and flags controlling
 * fiscal receipt printing.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MiriZo
{
    public class PaymentRequest
    {
        public Guid orderId { get; set; }
        /// <summary>
        /// Decimal here, while AppliedPayment.amount is an int.
        /// </summary>
        public decimal amount { get; set; }
        public List<PayItem> items { get; set; }
        public string drasarenPurchaseId { get; set; }
        public bool printFiscalReceiptAfterSplit { get; set; }
        public bool payNewOrder { get; set; }
        public bool printFiscalReceipt { get; set; }
    }
}
