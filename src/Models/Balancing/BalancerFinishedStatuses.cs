using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Extensions;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    /// <summary>
    /// Evaluation of "is this order item finished for balancing" — uses the SAME
    /// visual-flag logic ({EstimatedCookingBeginTime + PackedStatusOnCooking}
    /// → <see cref="KDSItemKitchenStatus"/>) as the KDS grid itself, so the
    /// balancer never goes out of sync with what the user sees on screen.
    ///
    /// An item is "finished" from the balancer's perspective when it was deleted
    /// or its mapped status has reached the queue's end stage
    /// (<c>BalancingEndStatus</c>).
    /// </summary>
    public static class BalancerFinishedStatuses
    {
        /// <summary>
        /// Maps the raw iikoRMS processing status to the visual
        /// <see cref="KDSItemKitchenStatus"/> using the same rules as the KDS
        /// grid building code (<see cref="KitchenItemStatusMapper.MapRowStatus"/>).
        /// </summary>
        public static KDSItemKitchenStatus MapToKdsStatus(
            KitchenOrderItemProcessingStatus apiStatus,
            bool packedStatusOnCookingEnabled,
            bool hasEstimatedCookingBeginTime = false)
        {
            return KitchenItemStatusMapper.MapRowStatus(
                apiStatus,
                packedStatusOnCookingEnabled,
                hasEstimatedCookingBeginTime,
                false);
        }

        /// <summary>
        /// True when the item is not deleted and its status lies between the start
        /// status (inclusive) and the end status (exclusive).
        /// </summary>
        public static bool IsActive(KDSItemKitchenStatus kdsStatus, bool isDeleted, int startStatus, int endStatus)
        {
            // A deleted item is never active, whatever its status.
            if (isDeleted)
                return false;
            var num = (int)kdsStatus;
            // Half-open range: with start 1 and end 7, statuses 1 to 6 are active and 7 is
            // finished. Statuses below start are neither active nor finished.
            return num >= startStatus && num < endStatus;
        }

        /// <summary>
        /// True when the item is deleted or has reached or passed the endStatus stage.
        /// </summary>
        public static bool IsFinished(KDSItemKitchenStatus kdsStatus, bool isDeleted, int endStatus)
        {
            if (isDeleted) return true;
            return (int)kdsStatus >= endStatus;
        }

        /// <summary>
        /// Convenience: evaluates finished/active purely from the cooking-order-item model,
        /// using the same mapping (incl. EstimatedCookingBeginTime) as the KDS grid.
        /// Returns (IsActive, IsFinished).
        /// </summary>
        public static (bool Active, bool Finished) Evaluate(
            IKitchenOrderCookingItem item,
            bool packedStatusOnCookingEnabled,
            int startStatus,
            int endStatus)
        {
            // A missing item counts as finished, so it never holds a queue's load.
            if (item == null) return (false, true);
            // Whether EstimatedCookingBeginTime is set changes the mapped status, so it must be
            // passed for the result to match the grid.
            var kds = MapToKdsStatus(item.ProcessingStatus, packedStatusOnCookingEnabled, item.EstimatedCookingBeginTime.HasValue);
            var isDeleted = item.Deleted;
            return (IsActive(kds, isDeleted, startStatus, endStatus),
                    IsFinished(kds, isDeleted, endStatus));
        }

        /// <summary>
        /// Legacy overload — evaluates from the raw processing status only
        /// (without EstimatedCookingBeginTime).
        /// Prefer <see cref="Evaluate(IKitchenOrderCookingItem,bool,int,int)"/> in new code.
        /// </summary>
        public static bool IsFinished(KitchenOrderItemProcessingStatus status, bool isDeleted)
        {
            if (isDeleted) return true;
            // Ignores the queue's end status and the packed-status setting, so it can disagree
            // with Evaluate for the same item.
            return status == KitchenOrderItemProcessingStatus.Processed
                || status == KitchenOrderItemProcessingStatus.Served;
        }

        /// <summary>
        /// Convenience для уже-загруженных десериализаций cooking-order-item модели.
        /// </summary>
        public static bool IsFinished(IKitchenOrderCookingItem item)
        {
            // A missing item counts as finished, as in Evaluate.
            if (item == null) return true;
            return IsFinished(item.ProcessingStatus, item.Deleted);
        }
    }
}
