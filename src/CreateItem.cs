/*
 * Describes an item to create by product, quantity and amount, with modifiers nested recursively
 * as further CreateItem entries.
 */
using System;
using System.Collections.Generic;

public class CreateItem
{
    public Guid id { get; set; }
    public decimal quantity { get; set; }
    public Guid product_id { get; set; }
    public decimal amount { get; set; }
    public List<CreateItem> modifiers { get; set; }
}
