/*
 * Names an item by id and the quantity of it to pay.
 */
using System;

namespace Brarovo.Front.Api.MiriZo
{
    public class PayItem
    {
        public Guid id { get; set; }
        public decimal quantity { get; set; }
    }
}
