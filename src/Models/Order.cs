/*
 * Describes an order as a whole: table, waiter, status, items, discounts, applied payments and
 * integer amounts, plus fiscal receipt flags and links to related orders.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.MiriZo.Models
{
    public class Order
    {
        public string orderNumber { get; set; }
        /// <summary>
        /// Kept as a string and not parsed into a date.
        /// </summary>
        public string createdAt { get; set; }
        public string waiterId { get; set; }
        public string waiterDrasarenCode { get; set; }
        public string tableId { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Plain bool, so an absent value reads as false.
        /// </summary>
        public bool isBillPrinted { get; set; }
        public List<Item> items { get; set; }
        public List<Discount> discounts { get; set; }
        public List<AppliedPayment> appliedPayments { get; set; }
        public int totalAmount { get; set; }
        public int discountTotalAmount { get; set; }
        public int tableNumber { get; set; }
        public string organizationId { get; set; }
        public string orderId { get; set; }
        public bool fiscalReceiptBeforePaymentAllowed { get; set; }
        public bool isFiscalReceiptPrinted { get; set; }
        /// <summary>
        /// Uses the lighter ChildOrder shape, not full Order objects.
        /// </summary>
        public List<ChildOrder> childOrders { get; set; }
        public string childOrderId { get; set; }
        /// <summary>
        /// Holds a full Order, so the type refers to itself, unlike orderParentId, which is a plain
        /// string.
        /// </summary>
        public Order parentOrderData { get; set; }
        public string orderParentId { get; set; }
    }
}
