// Stands in for the host's edit session: collects new orders and comment changes until they are submitted.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.InMemory
{
    internal class EditSession : IEditSession
    {
        public List<NewOrder> NewOrders { get; } = new List<NewOrder>();
        public List<(string comment, IOrder order)> Comments { get; } = new List<(string, IOrder)>();

        public INewOrderStub CreateOrder(IEnumerable<ITable> tables)
        {
            var order = new NewOrder { Tables = tables };
            NewOrders.Add(order);
            return order;
        }

        public INewOrderGuestItemStub AddOrderGuest(string name, INewOrderStub order)
        {
            var guest = new NewGuest { Name = name };
            ((NewOrder)order).Guests.Add(guest);
            return guest;
        }

        public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, INewOrderStub order, INewOrderGuestItemStub guest)
        {
            var item = new NewProductItem { Amount = amount, Product = product, Guest = guest };
            ((NewOrder)order).Items.Add(item);
            return item;
        }

        public void AddOrderModifierItem(int amount, IProduct modifier, IProductGroup group, INewOrderStub order, INewOrderProductItemStub parent) =>
            ((NewProductItem)parent).Modifiers.Add((modifier, amount));

        public void ChangeOrderComment(string comment, IOrder order) => Comments.Add((comment, order));

        internal class NewOrder : INewOrderStub
        {
            public Guid Id { get; } = Guid.NewGuid();
            public IEnumerable<ITable> Tables { get; set; }
            public List<NewGuest> Guests { get; } = new List<NewGuest>();
            public List<NewProductItem> Items { get; } = new List<NewProductItem>();
        }

        internal class NewGuest : INewOrderGuestItemStub
        {
            public Guid Id { get; } = Guid.NewGuid();
            public string Name { get; set; }
        }

        internal class NewProductItem : INewOrderProductItemStub
        {
            public Guid Id { get; } = Guid.NewGuid();
            public decimal Amount { get; set; }
            public IProduct Product { get; set; }
            public INewOrderGuestItemStub Guest { get; set; }
            public List<(IProduct product, int amount)> Modifiers { get; } = new List<(IProduct, int)>();
        }
    }
}
