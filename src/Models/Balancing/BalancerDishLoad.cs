using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    /// <summary>
    /// Вычисление «веса» блюда для MODE 4 (BalanceByDishCount) — сколько единиц
    /// работы оно загружает на очередь.
    ///
    /// Вес = целое Amount блюда в тикете. Дробное количество (весовые 1.5 кг),
    /// Amount &lt;= 0 или неизвестный тип строки → 1.
    /// </summary>
    public static class BalancerDishLoad
    {
        /// <summary>
        /// Целочисленный вес блюда. 0 — если блюдо не передано.
        /// </summary>
        public static int GetWeight(IKitchenOrderCookingItem item)
        {
            // A missing item adds no load, unlike an unreadable amount, which still counts as 1.
            if (item == null)
                return 0;

            decimal? amount = GetAmount(item);
            if (amount == null)
                return 1; // неизвестный тип строки — считаем за 1

            decimal value = amount.Value;
            if (value <= 0)
                return 1;

            // Fractional amounts are not rounded: 1.5 gives 1, while 3.0 gives 3.
            if (value != decimal.Truncate(value))
                return 1;

            // Clamped so the cast below cannot overflow.
            if (value > int.MaxValue)
                return int.MaxValue;

            return (int)value;
        }

        /// <summary>
        /// Amount блюда из любого типа строки тикета. Составное блюдо:
        /// сумма количеств основного и второго компонента. null —
        /// неизвестный тип строки.
        /// </summary>
        public static decimal? GetAmount(IKitchenOrderCookingItem item)
        {
            var regular = item as IKitchenOrderProductItem;
            if (regular != null)
                return regular.Amount;

            var compound = item as IKitchenOrderCompoundItem;
            if (compound != null)
            {
                // A missing component counts as 0. Halves sum to whole numbers: 0.5 + 0.5 = 1.0
                // gives weight 1. If both components are null, the sum is 0 and the weight becomes
                // 1.
                decimal primary = compound.PrimaryComponent?.Amount ?? 0m;
                decimal secondary = compound.SecondaryComponent?.Amount ?? 0m;
                return primary + secondary;
            }

            return null;
        }
    }
}
