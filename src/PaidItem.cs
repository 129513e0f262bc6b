/*
 * Records an item covered by a payment, with a decimal quantity and integer discounted prices;
 * parentItemId refers to another item.
 */
namespace Brarovo.Front.Api.MiriZo
{
    public class PaidItem
    {
        public string id { get; set; }
        public decimal quantity { get; set; }
        public int discountPrice { get; set; }
        public int discountTotalPrice { get; set; }
        public string parentItemId { get; set; }
    }
}
