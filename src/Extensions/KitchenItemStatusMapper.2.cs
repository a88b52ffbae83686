/*
 * Converts API kitchen item statuses into WebKDS display statuses through two public entry points
 * that differ only in how Idle is treated, then share one private switch for every other status.
 * The packed flag shifts the last two stages by one step: Processing4 becomes Processed and
 * Processed becomes Packed.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Extensions
{
    /// <summary>
    /// Extension methods for mapping API statuses to WebKDS statuses
    /// </summary>
    public static class KitchenItemStatusMapper
    {
        /// <summary>
        /// Maps row status.
        /// Deleted -> Cancelled; API Idle -> Waiting, or ReadyToCook when an estimated
        /// cooking begin time is known; others -> normal mapping
        /// </summary>
        public static KDSItemKitchenStatus MapRowStatus(
            KitchenOrderItemProcessingStatus apiStatus,
            bool packedStatusOnCookingEnabled,
            bool hasEstimatedCookingBeginTime,
            bool isDeleted = false)
        {
            // Deletion is checked first, so a deleted item reads Cancelled whatever its API
            // status.
            if (isDeleted)
                return KDSItemKitchenStatus.Cancelled;

            if (apiStatus == KitchenOrderItemProcessingStatus.Idle)
            {
                // Here the packed flag plays no part; only the estimated begin time decides
                // between Waiting and ReadyToCook.
                if (!hasEstimatedCookingBeginTime)
                    return KDSItemKitchenStatus.Waiting;
                return KDSItemKitchenStatus.ReadyToCook;
            }
            
            return MapStatus(apiStatus, packedStatusOnCookingEnabled);
        }

        /// <summary>
        /// Mapping for bump target status.
        /// Idle -> ReadyToCook, or Waiting when the packed status on cooking is enabled
        /// </summary>
        public static KDSItemKitchenStatus MapBumpTargetStatus(
            KitchenOrderItemProcessingStatus apiStatus,
            bool packedStatusOnCookingEnabled)
        {
            // For a bump target the packed flag, not a begin time, decides the Idle case: flag off
            // gives ReadyToCook, flag on gives Waiting.
            if (apiStatus == KitchenOrderItemProcessingStatus.Idle)
            {
                if (!packedStatusOnCookingEnabled)
                    return KDSItemKitchenStatus.ReadyToCook;
                return KDSItemKitchenStatus.Waiting;
            }
            
            return MapStatus(apiStatus, packedStatusOnCookingEnabled);
        }

        private static KDSItemKitchenStatus MapStatus(
            KitchenOrderItemProcessingStatus apiStatus,
            bool packedStatusOnCookingEnabled)
        {
            switch (apiStatus)
            {
                case KitchenOrderItemProcessingStatus.Processing1:
                    return KDSItemKitchenStatus.Processing1;

                case KitchenOrderItemProcessingStatus.Processing2:
                    return KDSItemKitchenStatus.Processing2;

                case KitchenOrderItemProcessingStatus.Processing3:
                    return KDSItemKitchenStatus.Processing3;

                // Example with the flag on: Processing4 maps to Processed, and an API Processed
                // item maps to Packed, so this switch never returns Processing4 while the flag is
                // on.
                case KitchenOrderItemProcessingStatus.Processing4:
                    return packedStatusOnCookingEnabled 
                        ? KDSItemKitchenStatus.Processed 
                        : KDSItemKitchenStatus.Processing4;

                case KitchenOrderItemProcessingStatus.Processed:
                    return packedStatusOnCookingEnabled 
                        ? KDSItemKitchenStatus.Packed 
                        : KDSItemKitchenStatus.Processed;

                case KitchenOrderItemProcessingStatus.Served:
                    return KDSItemKitchenStatus.Served;

                // Any unlisted value is logged as a warning and returns Unknown rather than
                // throwing, so a new API status degrades instead of failing.
                default:
                    PluginContext.Log.Warn($"Unknown KitchenOrderItemProcessingStatus: {apiStatus}");
                    return KDSItemKitchenStatus.Unknown;
            }
        }
    }
}
