/*
 * Pairs a discount id with an integer value, listed on an Order.
 */
namespace Brarovo.Front.Api.MiriZo.Models
{
    public class Discount
    {
        public string id { get; set; }
        public int value { get; set; }
    }
}
