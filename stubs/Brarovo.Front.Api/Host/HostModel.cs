// Stand-in for the Front host's own data: the orders, kitchen orders, menu and sections the host
// holds in memory. Each class implements the host data interfaces the plug-in reads and can be
// read from JSON (the example host's order files).
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.Host
{
    public class HostSection : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Color? KitchenColor { get; set; }
    }

    public class HostMeasuringUnit : IMeasuringUnit
    {
        public string Name { get; set; }
        public string FullName { get; set; }
    }

    public class HostProduct : IProduct, IProductGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string KitchenName { get; set; }
        public string FastCode { get; set; }
        public string Description { get; set; }
        public HostMeasuringUnit MeasuringUnit { get; set; }
        public TimeSpan? CookingTimeNormal { get; set; }
        public TimeSpan? CookingTimePeak { get; set; }
        public ICookingPlaceType CookingPlaceType { get; set; }
        public FoodValue FoodValue { get; set; }
        IMeasuringUnit IProduct.MeasuringUnit => MeasuringUnit;
    }

    public class HostProductSize : IProductSize
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string KitchenName { get; set; }
    }

    public class HostUser : IUser
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Pin { get; set; }
        /// <summary>False for a user who may not change kitchen statuses.</summary>
        public bool CanCook { get; set; } = true;
        public bool PersonalSessionOpen { get; set; }
    }

    public class HostTable : ITable
    {
        public int Number { get; set; }
    }

    public class HostGuest : IGuest
    {
        public string Name { get; set; }
    }

    public class HostOrderType : IOrderType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    /// <summary>A modifier a dish's group offers, with its default amount.</summary>
    public class HostChildModifier : IFixedChildModifier
    {
        public HostProduct Product { get; set; }
        public decimal DefaultAmount { get; set; }
        public bool HideIfDefaultAmount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        IProduct IFixedChildModifier.Product => Product;
    }

    /// <summary>A modifier group a dish offers.</summary>
    public class HostGroupModifier : IFixedGroupModifier
    {
        public HostProduct ProductGroup { get; set; }
        public List<HostChildModifier> Items { get; set; } = new List<HostChildModifier>();
        IProductGroup IFixedGroupModifier.ProductGroup => ProductGroup;
        IEnumerable<IFixedChildModifier> IFixedGroupModifier.Items => Items;
    }

    /// <summary>A modifier a dish offers outside any group.</summary>
    public class HostSimpleModifier : IFixedSimpleModifier
    {
        public HostProduct Product { get; set; }
        public decimal DefaultAmount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        IProduct IFixedSimpleModifier.Product => Product;
    }

    public class HostModifier : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public HostProduct Product { get; set; }
        /// <summary>The group the modifier was chosen from; null for a simple modifier.</summary>
        public HostProduct ProductGroup { get; set; }
        public decimal Amount { get; set; } = 1;
        public bool AmountIndependentOfParentAmount { get; set; }
        public bool Deleted { get; set; }
        public bool IsSeparate { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>The section that cooks the modifier; null for the dish's own section.</summary>
        public HostSection Kitchen { get; set; }
        IProduct IOrderModifierItem.Product => Product;
        IProductGroup IOrderModifierItem.ProductGroup => ProductGroup;
        IRestaurantSection IOrderModifierItem.Kitchen => Kitchen;
        IDeletionMethod IOrderModifierItem.DeletionMethod => null;
    }

    public class HostOrderItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public HostProduct Product { get; set; }
        public HostProductSize Size { get; set; }
        public decimal Amount { get; set; } = 1;
        public HostSection Kitchen { get; set; }
        public OrderItemCourse Course { get; set; } = OrderItemCourse.Course1;
        public string Comment { get; set; }
        public string GuestName { get; set; }
        public bool Deleted { get; set; }
        public List<HostModifier> Modifiers { get; set; } = new List<HostModifier>();
        /// <summary>The modifier groups and simple modifiers the dish offers.</summary>
        public List<HostGroupModifier> GroupModifiers { get; set; } = new List<HostGroupModifier>();
        public List<HostSimpleModifier> SimpleModifiers { get; set; } = new List<HostSimpleModifier>();

        private HostGuest _guest;
        IGuest IOrderRootItem.Guest => _guest ?? (_guest = new HostGuest { Name = GuestName });
        IDeletionMethod IOrderRootItem.DeletionMethod => null;
        IProduct IOrderProductItem.Product => Product;
        IProductSize IOrderProductItem.Size => Size;
        IRestaurantSection IOrderProductItem.Kitchen => Kitchen;
        IReadOnlyCollection<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
        IReadOnlyCollection<IFixedGroupModifier> IOrderProductItem.AvailableGroupModifiers => GroupModifiers;
        IReadOnlyList<IFixedSimpleModifier> IOrderProductItem.AvailableSimpleModifiers => SimpleModifiers;
    }

    public class HostOrder : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<HostOrderItem> Items { get; set; } = new List<HostOrderItem>();
        public int? TableNumber { get; set; }
        public List<string> Guests { get; set; } = new List<string>();
        public HostOrderType OrderType { get; set; }
        public string WaiterName { get; set; }
        public string ExternalNumber { get; set; }
        public string TabName { get; set; }
        public string Comment { get; set; }
        public string OriginName { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public bool IsTopCookingPriority { get; set; }
        public int CookingPriority { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ProcessedPaymentsSum { get; set; }

        IReadOnlyCollection<IOrderRootItem> IOrder.Items => Items;
        IReadOnlyList<ITable> IOrder.Tables => TableNumber.HasValue ? new ITable[] { new HostTable { Number = TableNumber.Value } } : Array.Empty<ITable>();
        IReadOnlyList<IGuest> IOrder.Guests => Guests.Select(g => (IGuest)new HostGuest { Name = g }).ToList();
        IOrderType IOrder.OrderType => OrderType;
        IUser IOrder.Waiter => WaiterName == null ? null : new HostUser { Name = WaiterName };
    }

    public class HostDeliveryOrder : HostOrder, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }
        public string ClientName { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
    }

    public class HostItemComment : IKitchenItemComment
    {
        public string Comment { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>What the kitchen does to a dish or a modifier: its status and the times of its steps.</summary>
    public abstract class HostCookingState : IKitchenOrderCookingState
    {
        public Guid Id { get; set; }
        public bool Deleted { get; set; }
        public HostSection Kitchen { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public DateTime? EstimatedCookingBeginTime { get; set; }
        public DateTime? ServeTime { get; set; }
        public DateTime? ProcessingCompleteTime { get; set; }
        public TimeSpan? CookingTime { get; set; }
        public DateTime PrintTime { get; set; }
        public DateTime? Processing1BeginTime { get; set; }
        public DateTime? Processing2BeginTime { get; set; }
        public DateTime? Processing3BeginTime { get; set; }
        public DateTime? Processing4BeginTime { get; set; }
        IRestaurantSection IKitchenOrderCookingState.Kitchen => Kitchen;

        /// <summary>Sets the status and stamps the time the step began.</summary>
        public void SetStatus(KitchenOrderItemProcessingStatus status, DateTime now)
        {
            ProcessingStatus = status;
            switch (status)
            {
                case KitchenOrderItemProcessingStatus.Idle:
                    Processing1BeginTime = Processing2BeginTime = Processing3BeginTime = Processing4BeginTime = null;
                    ProcessingCompleteTime = ServeTime = null;
                    break;
                case KitchenOrderItemProcessingStatus.Processing1: Processing1BeginTime = Processing1BeginTime ?? now; break;
                case KitchenOrderItemProcessingStatus.Processing2: Processing2BeginTime = Processing2BeginTime ?? now; break;
                case KitchenOrderItemProcessingStatus.Processing3: Processing3BeginTime = Processing3BeginTime ?? now; break;
                case KitchenOrderItemProcessingStatus.Processing4: Processing4BeginTime = Processing4BeginTime ?? now; break;
                case KitchenOrderItemProcessingStatus.Processed: ProcessingCompleteTime = ProcessingCompleteTime ?? now; break;
                case KitchenOrderItemProcessingStatus.Served: ServeTime = ServeTime ?? now; break;
            }
        }
    }

    public class HostKitchenModifier : HostCookingState, IKitchenOrderModifierItem
    {
        public Guid BaseOrderModifierId { get; set; }
        public HostProduct Product { get; set; }
        public decimal Amount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public bool IsSeparate { get; set; }
        public bool IsHidden { get; set; }
        IProduct IKitchenOrderModifierItem.Product => Product;

        public HostKitchenModifier Clone() => (HostKitchenModifier)MemberwiseClone();
    }

    public class HostKitchenItem : HostCookingState, IKitchenOrderProductItem
    {
        public Guid BaseOrderItemId { get; set; }
        public HostItemComment Comment { get; set; }
        public bool IsCookingStarted { get; set; }
        public OrderItemCourse Course { get; set; }
        public HostProduct Product { get; set; }
        public HostProductSize Size { get; set; }
        public decimal Amount { get; set; }
        public List<HostKitchenModifier> Modifiers { get; set; } = new List<HostKitchenModifier>();
        IKitchenItemComment IKitchenOrderCookingItem.Comment => Comment;
        IProduct IKitchenOrderProductItem.Product => Product;
        IProductSize IKitchenOrderProductItem.Size => Size;
        FoodValue IKitchenOrderProductItem.FoodValue => Product?.FoodValue;
        IReadOnlyList<IKitchenOrderModifierItem> IKitchenOrderProductItem.Modifiers => Modifiers;
        IReadOnlyList<IKitchenOrderZeroAmountModifierData> IKitchenOrderProductItem.ZeroAmountModifiersData => Array.Empty<IKitchenOrderZeroAmountModifierData>();

        public HostKitchenItem Clone()
        {
            var copy = (HostKitchenItem)MemberwiseClone();
            copy.Modifiers = Modifiers.Select(m => m.Clone()).ToList();
            return copy;
        }
    }

    public class HostKitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; }
        public Guid BaseOrderId { get; set; }
        public int Number { get; set; }
        public int Revision { get; set; }
        public string ExternalNumber { get; set; }
        public string TabName { get; set; }
        public string OriginName { get; set; }
        public ITable Table { get; set; }
        public IUser Waiter { get; set; }
        public IOrderType OrderType { get; set; }
        public bool IsTopCookingPriority { get; set; }
        public int CookingPriority { get; set; }
        public KitchenOrderProcessingStatus ProcessingStatus { get; set; }
        public List<HostKitchenItem> Items { get; set; } = new List<HostKitchenItem>();
        IReadOnlyList<IKitchenOrderCookingItem> IKitchenOrder.Items => Items;

        /// <summary>
        /// The host never changes a kitchen order the plug-in already holds: a change makes a new
        /// copy with a higher revision.
        /// </summary>
        public HostKitchenOrder Clone()
        {
            var copy = (HostKitchenOrder)MemberwiseClone();
            copy.Items = Items.Select(i => i.Clone()).ToList();
            return copy;
        }
    }

    public class HostTerminalSettings
    {
        public System.Globalization.CultureInfo Culture { get; set; }
        public System.Globalization.CultureInfo UICulture { get; set; }
    }

    public class HostCurrencySettings : Data.Organization.ICurrencySettings
    {
        public string IsoName { get; set; } = "RUB";
    }

    public class HostRestaurant
    {
        public bool PackedStatusOnCookingEnabled { get; set; }
        public bool DisplayRelativeNumberOfModifiers { get; set; }
        public HostCurrencySettings Currency { get; set; } = new HostCurrencySettings();
        public Dictionary<int, string> CourseCustomNames { get; set; }
    }

    public class HostTerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class HostTerminalsGroup
    {
        public HostTerminal MainTerminal { get; set; }
    }

    public class HostAllergenGroup
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class HostWorkload : IDeliveryTerminalWorkload
    {
        public bool IsTimePeak { get; set; }
    }

    public class HostKitchenSettings : IRestaurantKitchenSettings
    {
        public IReadOnlyList<ITimePeakInterval> TimePeakIntervals { get; set; } = new List<ITimePeakInterval>();
    }

    public class HostAssemblyChartItem : IAssemblyChartItem
    {
        public int SortOrder { get; set; }
        public HostProduct Product { get; set; }
        public decimal AmountIn { get; set; }
        public decimal AmountMiddle { get; set; }
        public decimal AmountOut { get; set; }
        public HostProductSize ProductSize { get; set; }
        IProduct IAssemblyChartItem.Product => Product;
        IProductSize IAssemblyChartItem.ProductSize => ProductSize;
    }

    public class HostAssemblyChart : IAssemblyChart
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public decimal AssembledAmount { get; set; } = 1;
        public HostProduct Product { get; set; }
        public string TechnologyDescription { get; set; }
        public string Description { get; set; }
        public string Appearance { get; set; }
        public string Organoleptic { get; set; }
        public string OutputComment { get; set; }
        public Guid? ImageId { get; set; }
        public bool HasImage => ImageId.HasValue;
        public ProductSizeAssemblyStrategy ProductSizeAssemblyStrategy { get; set; }
        public List<HostAssemblyChartItem> Items { get; set; } = new List<HostAssemblyChartItem>();
        IProduct IAssemblyChart.Product => Product;
        IReadOnlyList<IAssemblyChartItem> IAssemblyChart.Items => Items;
    }
}
