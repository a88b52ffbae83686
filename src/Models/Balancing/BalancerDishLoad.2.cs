namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    using Brarovo.Front.Api.Data.Kitchen;

    /// <summary>Pure weight calculation from cooking item amount. Single source for both balancing runtime and unit tests.</summary>
    public static class BalancerDishLoad
    {
        /// <summary>Returns cooking-station weight: the whole amount for product items, primary+secondary for compound. 1 if the amount is missing, not positive or fractional; 0 if there is no item.</summary>
        public static int GetWeight(Brarovo.Front.Api.Data.Kitchen.IKitchenOrderCookingItem item)
        {
            // A null item weighs nothing, unlike an item without an amount, which still counts as
            // one dish.
            if (item == null) return 0;
            var amount = GetAmount(item);
            if (amount == null) return 1;
            var value = amount.Value;
            // Zero or negative amounts fall back to 1 so every present item adds load; for example
            // 0 and -2 both weigh 1.
            if (value <= 0) return 1;
            // Fractional amounts such as 0.5 or 1.25 weigh 1 rather than rounding, so weighed
            // portions count as a single dish.
            if (value != decimal.Truncate(value)) return 1;
            // Clamps to int.MaxValue so the decimal-to-int cast cannot overflow.
            return value > int.MaxValue ? int.MaxValue : (int)value;
        }

        /// <summary>Returns cooking amount from product item (Amount) or compound (primary+secondary); null if item type does not expose amount.</summary>
        public static decimal? GetAmount(Brarovo.Front.Api.Data.Kitchen.IKitchenOrderCookingItem item)
        {
            if (item is Brarovo.Front.Api.Data.Kitchen.IKitchenOrderProductItem product)
                return product.Amount;

            if (item is Brarovo.Front.Api.Data.Kitchen.IKitchenOrderCompoundItem compound)
            {
                // A missing component contributes 0, so a compound with only a primary amount of 2
                // totals 2.
                var primary = compound.PrimaryComponent?.Amount ?? 0m;
                var secondary = compound.SecondaryComponent?.Amount ?? 0m;
                return primary + secondary;
            }

            // Item types other than product or compound give null, which GetWeight turns into
            // weight 1.
            return null;
        }
    }
}
