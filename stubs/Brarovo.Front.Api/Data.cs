// Stands in for the host's plug-in API: the data the host hands to plug-ins.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }

    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }
        public bool IsPublic { get; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public class ChequeExtensions
    {
        public XElement AfterFooter { get; set; }
    }

    public class ShortenedChequeExtensions
    {
        public XElement AfterCheque { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public interface IClient
    {
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        Guid DepartmentId { get; }
        long? CrmId { get; }
        string IikoUid { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
        ITerminal MainTerminal { get; }
    }

    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IPointOfSale
    {
        string Name { get; }
    }

    public interface IReceiptPrinter
    {
    }

    public interface ICafeSession
    {
        int Number { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        string Name { get; }
        bool FiscalChequeBeforePaymentEnabled { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        string Name { get; }
        int Number { get; }
        int SeatingCapacity { get; }
        IRestaurantSection RestaurantSection { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum CheckSplitRequiredResult
    {
        NotRequired,
        Required
    }

    public class CheckSplitRequiredResultData
    {
        public CheckSplitRequiredResultData(CheckSplitRequiredResult result, IPointOfSale pointOfSale)
        {
            CheckSplitRequiredResult = result;
            PointOfSale = pointOfSale;
        }

        public CheckSplitRequiredResult CheckSplitRequiredResult { get; }
        public IPointOfSale PointOfSale { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Description { get; }
    }

    public interface IProductGroup
    {
    }

    public interface IReserve
    {
        TimeSpan Duration { get; }
    }

    public interface IOrderGuestItem
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderGuestItem Guest { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IItemComment
    {
        string Comment { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        IItemComment Comment { get; }
    }

    public interface IDiscountType
    {
        string Name { get; }
    }

    public interface IDiscount
    {
        IDiscountType DiscountType { get; }
    }

    public interface IDiscountItem
    {
        IDiscount Discount { get; }
        decimal DiscountSum { get; }
        /// <summary>Null for a discount on the whole order.</summary>
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        OrderStatus Status { get; }
        IUser Waiter { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        bool IsFiscalizedBeforePayment { get; }
        bool IsBanquetOrder { get; }
        Guid? ReserveId { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentStatus
    {
        Unprocessed,
        Approved
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItemAdditionalData
    {
    }

    public class CardPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public CardPaymentItemAdditionalData(string cardNumber, string customData)
        {
            CardNumber = cardNumber;
            CustomData = customData;
        }

        public string CardNumber { get; }
        public string CustomData { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsPrepay { get; }
        IPaymentItemAdditionalData AdditionalData { get; }
    }
}
