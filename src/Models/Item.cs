/*
 * Holds data only, with no checks, so fields may be null or zero as set. Ingredients recurse into
 * the same type, while parentItemId and orderId are stored as plain values rather than object
 * references.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MiriZo.Models
{
    /// <summary>
    /// Order line as OrderConverter fills it: money in kopecks, modifiers nested under ingredients.
    /// </summary>
    public class Item
    {
        public string id { get; set; }
        public string parentItemId { get; set; }
        public string idInMenu { get; set; }
        public string name { get; set; }
        public int totalPrice { get; set; }
        public decimal quantity { get; set; }
        public string description { get; set; }
        public int price { get; set; }
        public int discountPrice { get; set; }
        public int discountTotalPrice { get; set; }
        public List<Discount> discounts { get; set; }
        public List<Item> ingredients { get; set; }
        public Guid orderId { get; set; }
    }
}
