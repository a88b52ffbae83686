/*
 * Translates kitchen processing statuses to and from KDS display statuses, and parses status text
 * that can include older names. MapToKDSOrderKitchenStatus maps many statuses to one display
 * status, and MatchesOrderProcessingStatus builds on it. The two MapToKitchenOrderProcessingStatus
 * overloads go the other way, each returning one processing status per display status. The
 * mappings fall back to New or Unknown instead of throwing. No state is held, so the calls may
 * come in any order.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Converters
{
    internal sealed class StatusMappingServiceV9Preview6 : IStatusMappingService
    {
        /// <summary>
        /// ParseProcessingStatus returns this for null or empty text, and both reverse mappings
        /// fall back to the same New value.
        /// </summary>
        public KitchenOrderProcessingStatus DefaultProcessingStatus
        {
            get { return KitchenOrderProcessingStatus.New; }
        }

        public KDSOrderKitchenStatus MapToKDSOrderKitchenStatus(KitchenOrderProcessingStatus status)
        {
            // The three cooking stages all become Processing, so this direction loses detail: once
            // CookingStarted and CookingContinued are mapped, they can't be told apart.
            switch (status)
            {
                case KitchenOrderProcessingStatus.New:
                    return KDSOrderKitchenStatus.New;
                case KitchenOrderProcessingStatus.CookingStarted:
                case KitchenOrderProcessingStatus.CookingCompleting:
                case KitchenOrderProcessingStatus.CookingContinued:
                    return KDSOrderKitchenStatus.Processing;
                case KitchenOrderProcessingStatus.CookingCompleted:
                    return KDSOrderKitchenStatus.Processed;
                case KitchenOrderProcessingStatus.Packed:
                    return KDSOrderKitchenStatus.Packed;
                case KitchenOrderProcessingStatus.Served:
                    return KDSOrderKitchenStatus.Served;
                // Any value not listed, including an integer cast to the enum, gives Unknown
                // rather than an exception.
                default:
                    return KDSOrderKitchenStatus.Unknown;
            }
        }

        public bool MatchesOrderProcessingStatus(KitchenOrderProcessingStatus predicateStatus, KitchenOrderProcessingStatus actualStatus)
        {
            // Compares by display status, so CookingStarted matches CookingCompleting or
            // CookingContinued but not CookingCompleted; two statuses that both map to Unknown
            // also count as a match.
            return MapToKDSOrderKitchenStatus(predicateStatus) == MapToKDSOrderKitchenStatus(actualStatus);
        }

        public KitchenOrderProcessingStatus MapToKitchenOrderProcessingStatus(KDSOrderKitchenIndependentStatus status)
        {
            switch (status)
            {
                case KDSOrderKitchenIndependentStatus.New:
                    return KitchenOrderProcessingStatus.New;
                case KDSOrderKitchenIndependentStatus.CookingStarted:
                    return KitchenOrderProcessingStatus.CookingStarted;
                case KDSOrderKitchenIndependentStatus.CookingCompleted:
                    return KitchenOrderProcessingStatus.CookingCompleted;
                case KDSOrderKitchenIndependentStatus.Packed:
                    return KitchenOrderProcessingStatus.Packed;
                case KDSOrderKitchenIndependentStatus.Served:
                    return KitchenOrderProcessingStatus.Served;
                default:
                    // An independent status not named above, such as an integer cast to the enum,
                    // becomes New.
                    return KitchenOrderProcessingStatus.New;
            }
        }

        public KitchenOrderProcessingStatus MapToKitchenOrderProcessingStatus(KDSOrderKitchenStatus status)
        {
            switch (status)
            {
                case KDSOrderKitchenStatus.New:
                    return KitchenOrderProcessingStatus.New;
                // Processing always comes back as CookingStarted, so CookingContinued taken to
                // display status and back yields CookingStarted.
                case KDSOrderKitchenStatus.Processing:
                    return KitchenOrderProcessingStatus.CookingStarted;
                case KDSOrderKitchenStatus.Processed:
                    return KitchenOrderProcessingStatus.CookingCompleted;
                case KDSOrderKitchenStatus.Packed:
                    return KitchenOrderProcessingStatus.Packed;
                case KDSOrderKitchenStatus.Served:
                    return KitchenOrderProcessingStatus.Served;
                // Unknown and any unlisted value give New, the same value as
                // DefaultProcessingStatus.
                default:
                    return KitchenOrderProcessingStatus.New;
            }
        }

        /// <summary>
        /// Empty or null input gives New; text that fails to parse goes through the names below,
        /// V9Preview7 names among them, and is otherwise rejected with a serialization error.
        /// </summary>
        public KitchenOrderProcessingStatus ParseProcessingStatus(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return DefaultProcessingStatus;
            }

            KitchenOrderProcessingStatus parsedStatus;
            // Matches member names case-insensitively, so "cookingstarted" succeeds here;
            // Enum.TryParse also accepts numeric text, which never reaches the switch below.
            if (Enum.TryParse(value, true, out parsedStatus))
            {
                return parsedStatus;
            }

            // Upper-invariant casing makes the comparison culture-independent, so "processing2"
            // and "Processing2" reach the same case.
            switch (value.ToUpperInvariant())
            {
                case "NEW":
                    return KitchenOrderProcessingStatus.New;
                case "COOKINGSTARTED":
                    return KitchenOrderProcessingStatus.CookingStarted;
                case "COOKINGCOMPLETED":
                    return KitchenOrderProcessingStatus.CookingCompleted;
                case "PACKED":
                    return KitchenOrderProcessingStatus.Packed;
                // V9Preview7 names, read as the V9Preview6 status with the same display status.
                case "IDLE":
                    return KitchenOrderProcessingStatus.New;
                // The three numbered processing names give CookingStarted, while PROCESSING4 gives
                // CookingCompleted.
                case "PROCESSING1":
                case "PROCESSING2":
                case "PROCESSING3":
                    return KitchenOrderProcessingStatus.CookingStarted;
                case "PROCESSING4":
                    return KitchenOrderProcessingStatus.CookingCompleted;
                case "PROCESSED":
                    return KitchenOrderProcessingStatus.Packed;
                case "RECEIVED":
                    return KitchenOrderProcessingStatus.Served;
                default:
                    throw new JsonSerializationException($"Unknown KitchenOrderProcessingStatus value: '{value}'. Expected a valid V9Preview6 status name or V9Preview7 legacy name.");
            }
        }
    }
}
