// Stand-in for the Front host's kitchen-order data types (Brarovo.Front.Api.Data.Kitchen): the
// members the plug-in reads. The example host's in-memory orders implement them.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.Data.Kitchen
{
    /// <summary>Status of a whole kitchen order, in processing order.</summary>
    public enum KitchenOrderProcessingStatus
    {
        Idle,
        Processing,
        Processed,
        Packed,
        Served
    }

    /// <summary>Status of a dish or modifier, in processing order. Received is another name for Served.</summary>
    public enum KitchenOrderItemProcessingStatus
    {
        Idle,
        Processing1,
        Processing2,
        Processing3,
        Processing4,
        Processed,
        Served,
        Received = Served
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        Guid BaseOrderId { get; }
        int Number { get; }
        int Revision { get; }
        string ExternalNumber { get; }
        string TabName { get; }
        string OriginName { get; }
        ITable Table { get; }
        IUser Waiter { get; }
        IOrderType OrderType { get; }
        bool IsTopCookingPriority { get; }
        int CookingPriority { get; }
        KitchenOrderProcessingStatus ProcessingStatus { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }

    public interface IKitchenItemComment
    {
        string Comment { get; }
        bool Deleted { get; }
    }

    /// <summary>What dishes and modifiers share: their cooking state at a kitchen section.</summary>
    public interface IKitchenOrderCookingState
    {
        Guid Id { get; }
        bool Deleted { get; }
        IRestaurantSection Kitchen { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        DateTime? EstimatedCookingBeginTime { get; }
        DateTime? ServeTime { get; }
        DateTime? ProcessingCompleteTime { get; }
        TimeSpan? CookingTime { get; }
        DateTime PrintTime { get; }
        DateTime? Processing1BeginTime { get; }
        DateTime? Processing2BeginTime { get; }
        DateTime? Processing3BeginTime { get; }
        DateTime? Processing4BeginTime { get; }
    }

    public interface IKitchenOrderCookingItem : IKitchenOrderCookingState
    {
        Guid BaseOrderItemId { get; }
        IKitchenItemComment Comment { get; }
        bool IsCookingStarted { get; }
        OrderItemCourse Course { get; }
    }

    public interface IKitchenOrderZeroAmountModifierData
    {
        IProduct Product { get; }
    }

    public interface IKitchenOrderProductItem : IKitchenOrderCookingItem
    {
        IProduct Product { get; }
        IProductSize Size { get; }
        decimal Amount { get; }
        FoodValue FoodValue { get; }
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
        IReadOnlyList<IKitchenOrderZeroAmountModifierData> ZeroAmountModifiersData { get; }
    }

    public interface IKitchenOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Amount { get; }
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
        IReadOnlyList<IKitchenOrderZeroAmountModifierData> ZeroAmountModifiersData { get; }
    }

    public interface IKitchenOrderCompoundItem : IKitchenOrderCookingItem
    {
        IProductSize Size { get; }
        IKitchenOrderCompoundItemComponent PrimaryComponent { get; }
        IKitchenOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IKitchenOrderModifierItem> CommonModifiers { get; }
        IReadOnlyList<IKitchenOrderZeroAmountModifierData> ZeroAmountCommonModifiersData { get; }
    }

    public interface IKitchenOrderModifierItem : IKitchenOrderCookingState
    {
        Guid BaseOrderModifierId { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        bool AmountIndependentOfParentAmount { get; }
        bool IsSeparate { get; }
        bool IsHidden { get; }
    }

    /// <summary>A kitchen status a section offers.</summary>
    public class KitchenStatusInfo
    {
        public KitchenOrderItemProcessingStatus Status { get; set; }
        public string Name { get; set; }
    }

    public interface ITimePeakInterval
    {
        TimeSpan Begin { get; }
        TimeSpan End { get; }
        IEnumerable<DayOfWeek> DaysOfWeek { get; }
    }

    public interface IRestaurantKitchenSettings
    {
        IReadOnlyList<ITimePeakInterval> TimePeakIntervals { get; }
    }
}
