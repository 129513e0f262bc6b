// Stands in for the host's data: plain in-memory entities of the stand-in POS. Reads hand out copies,
// so an order read before a change keeps its old state, as on the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.InMemory
{
    public class Named
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class Restaurant : IRestaurant
    {
        public Guid DepartmentId { get; set; } = Guid.NewGuid();
        public long? CrmId { get; set; }
        public string IikoUid { get; set; } = Guid.NewGuid().ToString();
    }

    public class Terminal : Named, ITerminal { }

    public class TerminalsGroup : Named, ITerminalsGroup
    {
        public ITerminal MainTerminal { get; set; }
        public List<Terminal> Terminals { get; } = new List<Terminal>();
    }

    public class HostTerminalSettings : IHostTerminalSettings
    {
        public bool IsMainTerminal { get; set; } = true;
    }

    public class PointOfSale : Named, IPointOfSale { }

    public class User : Named, IUser
    {
        public string Pin { get; set; }
    }

    public class Client : Named, IClient { }

    public class Credentials : ICredentials
    {
        public User Owner { get; set; }
        public IUser ActingFor { get; set; }
    }

    public class Reserve : Named, IReserve
    {
        public TimeSpan Duration { get; set; }
    }

    public class CafeSession : Named, ICafeSession
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
    }

    public class Section : Named, IRestaurantSection
    {
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
        public List<Table> TableList { get; } = new List<Table>();
        public IReadOnlyList<ITable> Tables => TableList;

        public Table AddTable(int number, int seatingCapacity = 4)
        {
            var table = new Table { Name = "Table " + number, Number = number, SeatingCapacity = seatingCapacity, RestaurantSection = this };
            TableList.Add(table);
            return table;
        }
    }

    public class Table : Named, ITable
    {
        public int Number { get; set; }
        public int SeatingCapacity { get; set; }
        public IRestaurantSection RestaurantSection { get; set; }
    }

    public class Product : Named, IProduct
    {
        public string Description { get; set; }
        public decimal Price { get; set; }
        /// <summary>The cash register that sells this product; null for the default one.</summary>
        public PointOfSale PointOfSale { get; set; }
    }

    public class PaymentType : Named, IPaymentType
    {
        public string SystemKey { get; set; }
    }

    public class Guest : Named, IOrderGuestItem { }

    public class NamedDiscount : IDiscountType, IDiscount
    {
        public string Name { get; set; }
        public IDiscountType DiscountType => this;
    }

    public class DiscountItem : IDiscountItem
    {
        public IDiscount Discount { get; set; }
        public decimal DiscountSum { get; set; }
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; }
    }

    public class ItemComment : IItemComment
    {
        public string Comment { get; set; }
    }

    public class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Price * Amount;
        public decimal ResultSum => Cost;
        public ModifierItem Copy() => (ModifierItem)MemberwiseClone();
    }

    /// <summary>A product or one component of a compound dish: its own price and modifiers.</summary>
    public abstract class PricedItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Product Product { get; set; }
        public decimal Price { get; set; }
        public List<ModifierItem> ModifierList { get; set; } = new List<ModifierItem>();
        /// <summary>Set by the order: the part of the order's discounts that falls on this item.</summary>
        public decimal DiscountSum { get; set; }
        public abstract decimal PricedAmount { get; }
        public decimal Cost => Price * PricedAmount;
        public decimal ResultSum => Cost - DiscountSum;
        public decimal FullSum => Cost + ModifierList.Sum(m => m.Cost);

        public ModifierItem AddModifier(Product product, decimal amount = 1)
        {
            var modifier = new ModifierItem { Product = product, Amount = amount, Price = product.Price };
            ModifierList.Add(modifier);
            return modifier;
        }
    }

    public class CompoundComponent : PricedItem, IOrderCompoundItemComponent
    {
        public CompoundItem Owner { get; set; }
        public override decimal PricedAmount => Owner.Amount;
        IProduct IOrderCompoundItemComponent.Product => Product;
        public IReadOnlyList<IOrderModifierItem> Modifiers => ModifierList;
    }

    public abstract class CookingItem : IOrderCookingItem
    {
        public abstract Guid Id { get; }
        public bool Deleted { get; set; }
        public decimal Amount { get; set; }
        public IOrderGuestItem Guest { get; set; }
        public abstract decimal FullSum { get; }
        public abstract IEnumerable<PricedItem> PricedParts { get; }
        public abstract CookingItem Copy(bool newId);
    }

    public class ProductItem : CookingItem, IOrderProductItem
    {
        public ProductItem(Product product, decimal amount)
        {
            Priced = new PricedPart(this) { Product = product, Price = product.Price };
            Amount = amount;
        }

        public PricedPart Priced { get; private set; }
        public override Guid Id => Priced.Id;
        public IProduct Product => Priced.Product;
        public decimal Price => Priced.Price;
        public decimal Cost => Priced.Cost;
        public decimal ResultSum => Priced.ResultSum;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Priced.ModifierList;
        public override decimal FullSum => Priced.FullSum;
        public override IEnumerable<PricedItem> PricedParts => new[] { Priced };

        public ModifierItem AddModifier(Product product, decimal amount = 1) => Priced.AddModifier(product, amount);

        public override CookingItem Copy(bool newId)
        {
            var copy = (ProductItem)MemberwiseClone();
            copy.Priced = new PricedPart(copy)
            {
                Id = newId ? Guid.NewGuid() : Id, Product = Priced.Product, Price = Priced.Price, DiscountSum = Priced.DiscountSum,
                ModifierList = Priced.ModifierList.Select(m => newId ? new ModifierItem { Product = m.Product, Amount = m.Amount, Price = m.Price } : m.Copy()).ToList()
            };
            return copy;
        }

        public class PricedPart : PricedItem
        {
            private readonly ProductItem owner;
            public PricedPart(ProductItem owner) { this.owner = owner; }
            public override decimal PricedAmount => owner.Amount;
        }
    }

    public class CompoundItem : CookingItem, IOrderCompoundItem
    {
        private readonly Guid id = Guid.NewGuid();
        public override Guid Id => id;
        public CompoundComponent Primary { get; set; }
        public CompoundComponent Secondary { get; set; }
        public List<ModifierItem> CommonModifierList { get; set; } = new List<ModifierItem>();
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => CommonModifierList;
        public IItemComment Comment { get; set; }
        public override decimal FullSum => PricedParts.Sum(p => p.FullSum) + CommonModifierList.Sum(m => m.Cost);
        public override IEnumerable<PricedItem> PricedParts => new PricedItem[] { Primary, Secondary }.Where(p => p != null);

        public override CookingItem Copy(bool newId)
        {
            var copy = newId ? new CompoundItem() : (CompoundItem)MemberwiseClone();
            copy.Deleted = Deleted;
            copy.Amount = Amount;
            copy.Guest = Guest;
            copy.Comment = Comment;
            copy.Primary = CopyComponent(Primary, copy, newId);
            copy.Secondary = CopyComponent(Secondary, copy, newId);
            copy.CommonModifierList = CommonModifierList.Select(m => m.Copy()).ToList();
            return copy;
        }

        private static CompoundComponent CopyComponent(CompoundComponent component, CompoundItem owner, bool newId) => component == null ? null : new CompoundComponent
        {
            Owner = owner, Id = newId ? Guid.NewGuid() : component.Id, Product = component.Product, Price = component.Price,
            DiscountSum = component.DiscountSum, ModifierList = component.ModifierList.Select(m => m.Copy()).ToList()
        };
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsPrepay { get; set; }
        public IPaymentItemAdditionalData AdditionalData { get; set; }
        public PaymentItem Copy() => (PaymentItem)MemberwiseClone();
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public OrderStatus Status { get; set; }
        public IUser Waiter { get; set; }
        public string Comment { get; set; }
        public List<Table> TableList { get; set; } = new List<Table>();
        public List<Guest> GuestList { get; set; } = new List<Guest>();
        public List<CookingItem> ItemList { get; set; } = new List<CookingItem>();
        public List<DiscountItem> DiscountList { get; set; } = new List<DiscountItem>();
        public List<PaymentItem> PaymentList { get; set; } = new List<PaymentItem>();
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new List<Guid>();
        public bool IsFiscalizedBeforePayment { get; set; }
        public bool IsBanquetOrder { get; set; }
        public Guid? ReserveId { get; set; }

        public IReadOnlyList<ITable> Tables => TableList;
        public IReadOnlyList<IOrderGuestItem> Guests => GuestList;
        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public IReadOnlyList<IDiscountItem> AppliedDiscounts => DiscountList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public decimal FullSum => ItemList.Where(i => !i.Deleted).Sum(i => i.FullSum);
        public decimal ResultSum => FullSum - DiscountList.Sum(d => d.DiscountSum);
        public decimal ProcessedPaymentsSum => PaymentList.Where(p => p.Status == PaymentStatus.Approved).Sum(p => p.Sum);

        public Guest AddGuest(string name)
        {
            var guest = new Guest { Name = name };
            GuestList.Add(guest);
            return guest;
        }

        public ProductItem AddProduct(Product product, decimal amount = 1, Guest guest = null)
        {
            var item = new ProductItem(product, amount) { Guest = guest ?? GuestList.FirstOrDefault() };
            ItemList.Add(item);
            SpreadDiscounts();
            return item;
        }

        public CompoundItem AddCompound(Product primary, Product secondary, decimal amount = 1, string comment = null)
        {
            var item = new CompoundItem { Amount = amount, Guest = GuestList.FirstOrDefault(), Comment = comment == null ? null : new ItemComment { Comment = comment } };
            item.Primary = new CompoundComponent { Owner = item, Product = primary, Price = primary.Price };
            item.Secondary = secondary == null ? null : new CompoundComponent { Owner = item, Product = secondary, Price = secondary.Price };
            ItemList.Add(item);
            SpreadDiscounts();
            return item;
        }

        /// <summary>A discount on the listed items, or on the whole order when none are listed.</summary>
        public DiscountItem AddDiscount(string name, decimal sum, IReadOnlyDictionary<Guid, decimal> sumByItemId = null)
        {
            var discount = new DiscountItem { Discount = new NamedDiscount { Name = name }, DiscountSum = sum, DiscountSumByOrderItemId = sumByItemId };
            DiscountList.Add(discount);
            SpreadDiscounts();
            return discount;
        }

        public PaymentItem AddPayment(IPaymentType type, decimal sum, PaymentStatus status = PaymentStatus.Approved, string customData = null)
        {
            var payment = new PaymentItem { Type = type, Sum = sum, Status = status, AdditionalData = new CardPaymentItemAdditionalData(null, customData) };
            PaymentList.Add(payment);
            return payment;
        }

        /// <summary>Puts on each priced part its own discounts and its share of the whole-order ones.</summary>
        internal void SpreadDiscounts()
        {
            var parts = ItemList.Where(i => !i.Deleted).SelectMany(i => i.PricedParts).ToList();
            var fullSum = FullSum;
            foreach (var part in parts)
            {
                part.DiscountSum = DiscountList.Sum(d => d.DiscountSumByOrderItemId == null
                    ? (fullSum == 0 ? 0 : d.DiscountSum * part.Cost / fullSum)
                    : d.DiscountSumByOrderItemId.TryGetValue(part.Id, out var sum) ? sum : 0);
            }
        }

        internal Order Copy()
        {
            var copy = (Order)MemberwiseClone();
            copy.TableList = TableList.ToList();
            copy.GuestList = GuestList.ToList();
            copy.ItemList = ItemList.Select(i => i.Copy(false)).ToList();
            copy.DiscountList = DiscountList.ToList();
            copy.PaymentList = PaymentList.Select(p => p.Copy()).ToList();
            copy.ExternalData = new Dictionary<string, string>(ExternalData);
            return copy;
        }
    }
}
