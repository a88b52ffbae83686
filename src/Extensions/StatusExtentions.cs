/*
 * Extension methods that convert item kitchen statuses between WebKitchenStatus names as text,
 * their integer values and the Front API KitchenOrderItemProcessingStatus, plus a bridge from the
 * V8 KDSItemKitchenStatus. Every method returns QUEUED or Idle for input it does not recognise
 * instead of throwing. Text passes through MapStatusStringToInt and MapIntToWebKitchenStatus to
 * reach the enum. MapToProcessingStatus then merges QUEUED and READY_FOR_COOKING into Idle, so
 * going back needs hasEstimatedCookingBeginTime to tell them apart again.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Extensions
{
    public static class StatusExtentions
    {
        /// <summary>
        /// Matches WebKitchenStatus member names after trimming and upper-casing, so " cooking_2 "
        /// gives 3. Number text such as "3" is not accepted and gives QUEUED (0).
        /// </summary>
        public static int MapStatusStringToInt(this string status)
        {
            // Null, empty and whitespace-only text all mean QUEUED.
            if (string.IsNullOrWhiteSpace(status))
                return (int)WebKitchenStatus.QUEUED;

            switch (status.Trim().ToUpperInvariant())
            {
                case "QUEUED":
                    return (int)WebKitchenStatus.QUEUED;
                case "READY_FOR_COOKING":
                    return (int)WebKitchenStatus.READY_FOR_COOKING;
                case "COOKING_1":
                    return (int)WebKitchenStatus.COOKING_1;
                case "COOKING_2":
                    return (int)WebKitchenStatus.COOKING_2;
                case "COOKING_3":
                    return (int)WebKitchenStatus.COOKING_3;
                case "COOKING_4":
                    return (int)WebKitchenStatus.COOKING_4;
                case "COMPLETED":
                    return (int)WebKitchenStatus.COMPLETED;
                case "SERVED":
                    return (int)WebKitchenStatus.SERVED;
                default:
                    // Unknown names, including misspellings, also give QUEUED, so the result never
                    // signals bad input.
                    return (int)WebKitchenStatus.QUEUED;
            }
        }
        /// <summary>
        /// Преобразует числовой статус в эндпоинте
        /// </summary>
        public static WebKitchenStatus MapIntToWebKitchenStatus(this int status)
        {
            // Only 0 through 7 have cases. Any other integer, such as -1 or 8, is read as QUEUED,
            // so the result is always a named member.
            switch (status)
            {
                case (int)WebKitchenStatus.QUEUED:
                    return WebKitchenStatus.QUEUED;
                case (int)WebKitchenStatus.READY_FOR_COOKING: 
                    return WebKitchenStatus.READY_FOR_COOKING;
                case (int)WebKitchenStatus.COOKING_1:
                    return WebKitchenStatus.COOKING_1;
                case (int)WebKitchenStatus.COOKING_2:
                    return WebKitchenStatus.COOKING_2;
                case (int)WebKitchenStatus.COOKING_3:
                    return WebKitchenStatus.COOKING_3;
                case (int)WebKitchenStatus.COOKING_4:
                    return WebKitchenStatus.COOKING_4;
                case (int)WebKitchenStatus.COMPLETED:
                    return WebKitchenStatus.COMPLETED;
                case (int)WebKitchenStatus.SERVED:
                    return WebKitchenStatus.SERVED;
                default:
                    return WebKitchenStatus.QUEUED;
            }
        }
        public static KitchenOrderItemProcessingStatus MapToProcessingStatus(this WebKitchenStatus status)
        {
            switch (status)
            {
                case WebKitchenStatus.QUEUED:
                // Both waiting states become Idle. READY_FOR_COOKING therefore comes back as
                // QUEUED unless the reverse call passes hasEstimatedCookingBeginTime as true.
                case WebKitchenStatus.READY_FOR_COOKING:
                    return KitchenOrderItemProcessingStatus.Idle;
                case WebKitchenStatus.COOKING_1:
                    return KitchenOrderItemProcessingStatus.Processing1;
                case WebKitchenStatus.COOKING_2:
                    return KitchenOrderItemProcessingStatus.Processing2;
                case WebKitchenStatus.COOKING_3:
                    return KitchenOrderItemProcessingStatus.Processing3;
                case WebKitchenStatus.COOKING_4:
                    return KitchenOrderItemProcessingStatus.Processing4;
                case WebKitchenStatus.COMPLETED:
                    return KitchenOrderItemProcessingStatus.Processed;
                case WebKitchenStatus.SERVED:
                    return KitchenOrderItemProcessingStatus.Received;
                default:
                    return KitchenOrderItemProcessingStatus.Idle;
            }
        }

        /// <summary>
        /// Integer twin of MapToWebKitchenStatus with the same cases; the two must be changed
        /// together or their int and enum results will disagree.
        /// </summary>
        public static int MapToWebKitchenStatusInt(this KitchenOrderItemProcessingStatus status, bool hasEstimatedCookingBeginTime = false)
        {
            switch (status)
            {
                case KitchenOrderItemProcessingStatus.Idle:                   
                    // Idle splits on whether a cooking start time has been estimated: true gives
                    // READY_FOR_COOKING (1), while false or the default gives QUEUED (0).
                    return hasEstimatedCookingBeginTime == true ? (int)WebKitchenStatus.READY_FOR_COOKING : (int)WebKitchenStatus.QUEUED;
                case KitchenOrderItemProcessingStatus.Processing1:
                    return (int)WebKitchenStatus.COOKING_1;
                case KitchenOrderItemProcessingStatus.Processing2:
                    return (int)WebKitchenStatus.COOKING_2;
                case KitchenOrderItemProcessingStatus.Processing3:
                    return (int)WebKitchenStatus.COOKING_3;
                case KitchenOrderItemProcessingStatus.Processing4:
                    return (int)WebKitchenStatus.COOKING_4;
                case KitchenOrderItemProcessingStatus.Processed:
                    return (int)WebKitchenStatus.COMPLETED;
                case KitchenOrderItemProcessingStatus.Received:
                    return (int)WebKitchenStatus.SERVED;
                default:
                    return (int)WebKitchenStatus.QUEUED;
            }         
        }

        /// <summary>
        /// Any input value without a case, such as an undefined cast, falls to QUEUED.
        /// </summary>
        public static WebKitchenStatus MapToWebKitchenStatus(this KitchenOrderItemProcessingStatus status, bool hasEstimatedCookingBeginTime = false)
        {
            switch (status)
            {
                case KitchenOrderItemProcessingStatus.Idle:
                    return hasEstimatedCookingBeginTime == true ? WebKitchenStatus.READY_FOR_COOKING : WebKitchenStatus.QUEUED;
                case KitchenOrderItemProcessingStatus.Processing1:
                    return WebKitchenStatus.COOKING_1;
                case KitchenOrderItemProcessingStatus.Processing2:
                    return WebKitchenStatus.COOKING_2;
                case KitchenOrderItemProcessingStatus.Processing3:
                    return WebKitchenStatus.COOKING_3;
                case KitchenOrderItemProcessingStatus.Processing4:
                    return WebKitchenStatus.COOKING_4;
                case KitchenOrderItemProcessingStatus.Processed:
                    return WebKitchenStatus.COMPLETED;
                case KitchenOrderItemProcessingStatus.Received:
                    return WebKitchenStatus.SERVED;
                default:
                    return WebKitchenStatus.QUEUED;
            }
        }

        /// <summary>
        /// Maps KDSItemKitchenStatus (V8 item status) to KitchenOrderItemProcessingStatus (Front API processing status).
        /// This mapping bridges V8 and legacy status systems, allowing kitchen_icon end-to-end scenarios.
        /// </summary>
        /// <param name="kdsItemStatus">V8 item status from KDS parameter device</param>
        /// <param name="packedStatusOnCookingEnabled">Whether the restaurant processes packed status on cooking</param>
        /// <returns>Corresponding processing status for Front API, or Idle for unmapped statuses</returns>
        public static KitchenOrderItemProcessingStatus MapKdsItemStatusToProcessingStatus(
            this KDSItemKitchenStatus kdsItemStatus,
            bool packedStatusOnCookingEnabled)
        {
            // Waiting, ReadyToCook, Cancelled, Unknown and any undefined value all give Idle.
            // Processed is the only case that depends on the restaurant flag.
            switch (kdsItemStatus)
            {
                // Waiting statuses - items are queued and ready for preparation
                case KDSItemKitchenStatus.Waiting:
                case KDSItemKitchenStatus.ReadyToCook:
                    return KitchenOrderItemProcessingStatus.Idle;

                // Cooking in progress - Processing stages
                case KDSItemKitchenStatus.Processing1:
                    return KitchenOrderItemProcessingStatus.Processing1;
                case KDSItemKitchenStatus.Processing2:
                    return KitchenOrderItemProcessingStatus.Processing2;
                case KDSItemKitchenStatus.Processing3:
                    return KitchenOrderItemProcessingStatus.Processing3;
                case KDSItemKitchenStatus.Processing4:
                    return KitchenOrderItemProcessingStatus.Processing4;

                // Processed - matches requirement: should be mapped to Processing4 if packed on cooking is enabled
                case KDSItemKitchenStatus.Processed:
                    // With packed-on-cooking enabled, a Processed item is held at Processing4, so
                    // only Packed reaches Processed. With it disabled, both Processed and Packed
                    // reach Processed.
                    return packedStatusOnCookingEnabled
                        ? KitchenOrderItemProcessingStatus.Processing4
                        : KitchenOrderItemProcessingStatus.Processed;

                // Packed - packed and ready
                case KDSItemKitchenStatus.Packed:
                    return KitchenOrderItemProcessingStatus.Processed;

                // Served/Delivered - final states
                case KDSItemKitchenStatus.Served:
                    return KitchenOrderItemProcessingStatus.Received;

                // Cancelled - item was cancelled, not processed
                case KDSItemKitchenStatus.Cancelled:
                    // Cancelled gets no state of its own and reads the same as a waiting item.
                    return KitchenOrderItemProcessingStatus.Idle;

                // Unknown and unmapped statuses
                case KDSItemKitchenStatus.Unknown:
                default:
                    return KitchenOrderItemProcessingStatus.Idle;
            }
        }
    }
}
