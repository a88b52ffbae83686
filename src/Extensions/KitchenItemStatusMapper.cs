/*
 * Turns kitchen API item processing statuses into KDS display statuses. There are two entry
 * points, and they differ only in how they treat Idle. Every other status goes through the shared
 * MapStatus. When the packed-status flag is on, the last two stages move up one step: Processing4
 * shows as Processed, and Processed shows as Packed. Values that no case handles are logged and
 * become Unknown.
 */
namespace Brarovo.Front.Api.WebKDS.Extensions
{
    using Brarovo.Front.Api.Data.Kitchen;
    using Brarovo.Front.Api.WebKDS.Models;

    public static class KitchenItemStatusMapper
    {
        public static KDSItemKitchenStatus MapRowStatus(
            KitchenOrderItemProcessingStatus apiStatus,
            bool packedStatusOnCookingEnabled,
            bool hasEstimatedCookingBeginTime,
            bool isDeleted = false)
        {
            // Deletion is checked before anything else, so a deleted item shows as Cancelled
            // whatever its API status is.
            if (isDeleted)
                return KDSItemKitchenStatus.Cancelled;

            // For a row, an idle item is ReadyToCook only when it has an estimated cooking start
            // time; otherwise it is Waiting.
            if (apiStatus == KitchenOrderItemProcessingStatus.Idle)
            {
                return hasEstimatedCookingBeginTime
                    ? KDSItemKitchenStatus.ReadyToCook
                    : KDSItemKitchenStatus.Waiting;
            }

            return MapStatus(apiStatus, packedStatusOnCookingEnabled);
        }

        public static KDSItemKitchenStatus MapBumpTargetStatus(
            KitchenOrderItemProcessingStatus apiStatus,
            bool packedStatusOnCookingEnabled)
        {
            // For a bump target, the idle result depends on the packed-status flag rather than on
            // a start time: Waiting when the flag is on, ReadyToCook when it is off.
            if (apiStatus == KitchenOrderItemProcessingStatus.Idle)
            {
                return packedStatusOnCookingEnabled
                    ? KDSItemKitchenStatus.Waiting
                    : KDSItemKitchenStatus.ReadyToCook;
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

                // Logging a warning here, rather than throwing, lets a new API status still render
                // as Unknown.
                default:
                    PluginContext.Log.Warn($"Unknown KitchenOrderItemProcessingStatus: {apiStatus}");
                    return KDSItemKitchenStatus.Unknown;
            }
        }
    }
}
