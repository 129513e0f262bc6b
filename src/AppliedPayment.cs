/*
 * Holds one payment applied to an order, with its integer amount, the paid order's id and the
 * items it covered, as plain settable properties.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.MiriZo
{
    public class AppliedPayment
    {
        public string id { get; set; }
        public int amount { get; set; }
        public bool isDrasarenRestPayment { get; set; }
        public string paidOrderId { get; set; }
        public List<PaidItem> paidItems { get; set; }
        public string drasarenPurchaseId { get; set; }
        public bool isPrepay { get; set; }
    }
}
