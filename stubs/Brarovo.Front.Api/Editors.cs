// Stands in for the host's plug-in API: edit sessions that build new orders.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Editors
{
    /// <summary>Collects changes; nothing reaches the till until SubmitChanges.</summary>
    public interface IEditSession
    {
        INewOrderStub CreateOrder(IEnumerable<ITable> tables);
        INewOrderGuestItemStub AddOrderGuest(string name, INewOrderStub order);
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, INewOrderStub order, INewOrderGuestItemStub guest);
        void AddOrderModifierItem(int amount, IProduct modifier, IProductGroup group, INewOrderStub order, INewOrderProductItemStub parent);
        void ChangeOrderComment(string comment, IOrder order);
    }

    public interface ISubmittedEntities
    {
        IOrder Get(INewOrderStub order);
    }
}

namespace Brarovo.Front.Api.Editors.Stubs
{
    public interface INewOrderStub
    {
        Guid Id { get; }
    }

    public interface INewOrderGuestItemStub
    {
        Guid Id { get; }
    }

    public interface INewOrderProductItemStub
    {
        Guid Id { get; }
    }
}
