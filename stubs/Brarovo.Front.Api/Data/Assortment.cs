// Stand-in for the Front host's menu data types (Brarovo.Front.Api.Data.Assortment): the members
// the plug-in reads.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.DataTransferObjects;

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IMeasuringUnit
    {
        string Name { get; }
        string FullName { get; }
    }

    public interface ICookingPlaceType
    {
        Guid Id { get; }
        string Name { get; }
        TimeSpan? CookingTimeNormal { get; }
        TimeSpan? CookingTimePeak { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string KitchenName { get; }
        string FastCode { get; }
        string Description { get; }
        IMeasuringUnit MeasuringUnit { get; }
        TimeSpan? CookingTimeNormal { get; }
        TimeSpan? CookingTimePeak { get; }
        ICookingPlaceType CookingPlaceType { get; }
        FoodValue FoodValue { get; }
    }

    public interface IProductGroup
    {
        Guid Id { get; }
    }

    public interface IProductSize
    {
        Guid Id { get; }
        string Name { get; }
        string KitchenName { get; }
    }

    public interface IFixedSimpleModifier
    {
        IProduct Product { get; }
        decimal DefaultAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface ITemplatedModifierParams
    {
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        decimal DefaultAmount { get; }
    }

    public enum ProductSizeAssemblyStrategy
    {
        Common,
        Specific
    }

    public interface IAssemblyChartItem
    {
        int SortOrder { get; }
        IProduct Product { get; }
        decimal AmountIn { get; }
        decimal AmountMiddle { get; }
        decimal AmountOut { get; }
        IProductSize ProductSize { get; }
    }

    public interface IAssemblyChart
    {
        Guid Id { get; }
        DateTime? DateFrom { get; }
        DateTime? DateTo { get; }
        decimal AssembledAmount { get; }
        IProduct Product { get; }
        string TechnologyDescription { get; }
        string Description { get; }
        string Appearance { get; }
        string Organoleptic { get; }
        string OutputComment { get; }
        bool HasImage { get; }
        Guid? ImageId { get; }
        ProductSizeAssemblyStrategy ProductSizeAssemblyStrategy { get; }
        IReadOnlyList<IAssemblyChartItem> Items { get; }
    }
}
