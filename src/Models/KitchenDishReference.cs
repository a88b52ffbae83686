using System;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Reference to a kitchen dish for ChangeDishStatus (changeDishStatus request).
    /// Use the same OrderId, ItemId, ParentItemId, and IsModifier as returned in kitchenDishesSnapshot or from KitchenDishSnapshot factory.
    /// </summary>
    public class KitchenDishReference
    {
        /// <summary>
        /// These four values must match those from kitchenDishesSnapshot, otherwise the dish
        /// reference does not point to the same dish.
        /// </summary>
        public Guid OrderId { get; set; }
        public Guid ItemId { get; set; }
        /// <summary>
        /// Null for top-level dishes; set for modifiers attached to a parent item.
        /// </summary>
        public Guid? ParentItemId { get; set; }
        public bool IsModifier { get; set; }
    }

    /// <summary>
    /// KDS performance indicators derived from braratroFront server state. Per-station only.
    /// </summary>
    public sealed class KitchenIndicatorsDto
    {
        /// <summary>
        /// Each figure is paired with an Available flag, so null means not computed rather than
        /// zero.
        /// </summary>
        public int? InProgress { get; set; }
        public bool InProgressAvailable { get; set; }

        public int? Overdue { get; set; }
        public bool OverdueAvailable { get; set; }

        public int? OnTimeCount { get; set; }
        public int? CompletedCount { get; set; }
        public double? OnTimePercent { get; set; }
        public bool OnTimeAvailable { get; set; }

        public double? AverageSeconds { get; set; }
        public string AverageFormatted { get; set; }
        public bool AverageAvailable { get; set; }

        /// <summary>
        /// Length of the time window the figures cover; kept even when every figure is unavailable.
        /// </summary>
        public int WindowMinutes { get; set; }

        /// <summary>
        /// Builds a result with every figure null and every flag false, keeping only the window
        /// length.
        /// </summary>
        public static KitchenIndicatorsDto Unavailable(int windowMinutes)
        {
            return new KitchenIndicatorsDto
            {
                InProgress = null,
                InProgressAvailable = false,

                Overdue = null,
                OverdueAvailable = false,

                OnTimeCount = null,
                CompletedCount = null,
                OnTimePercent = null,
                OnTimeAvailable = false,

                AverageSeconds = null,
                AverageFormatted = null,
                AverageAvailable = false,

                WindowMinutes = windowMinutes,
            };
        }
    }
}
