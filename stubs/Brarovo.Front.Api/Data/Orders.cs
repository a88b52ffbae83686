// Stand-in for the Front host's order data types (Brarovo.Front.Api.Data.Orders): the members the
// plug-in reads. The example host's in-memory orders implement them.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryByClient
    }

    /// <summary>Course of a dish: Vip is 0, the numbered courses follow.</summary>
    public enum OrderItemCourse
    {
        Vip = 0,
        Course1 = 1,
        Course2 = 2,
        Course3 = 3,
        Course4 = 4
    }

    public enum WriteoffType
    {
        None = 0,
        Writeoff = 1
    }

    public interface ITable
    {
        int Number { get; }
    }

    public interface IUser
    {
        string Name { get; }
    }

    public interface IGuest
    {
        string Name { get; }
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IRemovalType
    {
        WriteoffType WriteoffType { get; }
    }

    public interface IDeletionMethod
    {
        IRemovalType RemovalType { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyCollection<IOrderRootItem> Items { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IGuest> Guests { get; }
        IOrderType OrderType { get; }
        IUser Waiter { get; }
        string ExternalNumber { get; }
        string TabName { get; }
        string Comment { get; }
        string OriginName { get; }
        DateTime OpenTime { get; }
        bool IsTopCookingPriority { get; }
        int CookingPriority { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
        string ClientName { get; }
        DateTime ExpectedDeliverTime { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        IGuest Guest { get; }
        bool Deleted { get; }
        IDeletionMethod DeletionMethod { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        decimal Amount { get; }
        bool AmountIndependentOfParentAmount { get; }
        bool Deleted { get; }
        bool IsSeparate { get; }
        IRestaurantSection Kitchen { get; }
        IDeletionMethod DeletionMethod { get; }
    }

    public interface IFixedChildModifier
    {
        IProduct Product { get; }
        decimal DefaultAmount { get; }
        bool HideIfDefaultAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface IFixedGroupModifier
    {
        IProductGroup ProductGroup { get; }
        IEnumerable<IFixedChildModifier> Items { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        IProductSize Size { get; }
        decimal Amount { get; }
        IRestaurantSection Kitchen { get; }
        IReadOnlyCollection<IOrderModifierItem> AssignedModifiers { get; }
        IReadOnlyCollection<IFixedGroupModifier> AvailableGroupModifiers { get; }
        IReadOnlyList<IFixedSimpleModifier> AvailableSimpleModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Amount { get; }
        IEnumerable<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IProductSize Size { get; }
        IRestaurantSection Kitchen { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IEnumerable<IOrderModifierItem> CommonModifiers { get; }
        IEnumerable<IFixedGroupModifier> AvailableCommonGroupModifiers { get; }
        IEnumerable<IFixedGroupModifier> AvailableComponentGroupModifiers { get; }
        IEnumerable<IFixedSimpleModifier> AvailableCommonSimpleModifiers { get; }
        IEnumerable<IFixedSimpleModifier> AvailableComponentSimpleModifiers { get; }
    }

    public interface IDeliveryTerminalWorkload
    {
        bool IsTimePeak { get; }
    }
}
