/*
 * Plain data holder for a payment: its id, its name and its drasarenPurchaseId.
 */
using System;

namespace Brarovo.Front.Api.MiriZo.Models
{
    public class PaymentData
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string drasarenPurchaseId { get; set; }
    }
}
