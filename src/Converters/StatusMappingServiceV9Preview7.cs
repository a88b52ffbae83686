/*
 * Maps between the Front API KitchenOrderProcessingStatus and the two WebKDS order status enums,
 * and parses status text for the JSON converter. The reverse maps share one table, so New,
 * Processing, Processed, Packed and Served come back unchanged after passing through
 * MapToKDSOrderKitchenStatus. ReadyToCook, Cancelled and Unknown collapse to Idle and return as
 * New. The class holds no state.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;
using System;

namespace Brarovo.Front.Api.WebKDS.Converters
{
    /// <summary>
    /// V9Preview7 implementation of IStatusMappingService.
    /// Handles V9Preview7 kitchen statuses and V9Preview6 aliases during a
    /// temporary migration window.
    /// </summary>
    internal sealed class StatusMappingServiceV9Preview7 : IStatusMappingService
    {
        /// <inheritdoc />
        public KitchenOrderProcessingStatus DefaultProcessingStatus => KitchenOrderProcessingStatus.Idle;

        /// <inheritdoc />
        public KDSOrderKitchenStatus MapToKDSOrderKitchenStatus(KitchenOrderProcessingStatus status)
        {
            // Only these five values have a display form; every other value becomes Unknown, which
            // the reverse map then reads as Idle.
            switch (status)
            {
                case KitchenOrderProcessingStatus.Idle:
                    return KDSOrderKitchenStatus.New;

                case KitchenOrderProcessingStatus.Processing1:
                    return KDSOrderKitchenStatus.Processing;

                case KitchenOrderProcessingStatus.Processing4:
                    return KDSOrderKitchenStatus.Processed;

                case KitchenOrderProcessingStatus.Processed:
                    return KDSOrderKitchenStatus.Packed;

                case KitchenOrderProcessingStatus.Received:
                    return KDSOrderKitchenStatus.Served;

                default:
                    return KDSOrderKitchenStatus.Unknown;
            }
        }

        /// <inheritdoc />
        public bool MatchesOrderProcessingStatus(KitchenOrderProcessingStatus predicateStatus, KitchenOrderProcessingStatus actualStatus)
        {
            // V9Preview7 uses direct enum values without semantic equivalence
            return predicateStatus == actualStatus;
        }

        /// <inheritdoc />
        public KitchenOrderProcessingStatus MapToKitchenOrderProcessingStatus(KDSOrderKitchenIndependentStatus status)
        {
            // Cooking stages land on the first and fourth processing steps. Any value outside the
            // five named members, such as a cast of 7, falls to Idle instead of throwing.
            switch (status)
            {
                case KDSOrderKitchenIndependentStatus.New:
                    return KitchenOrderProcessingStatus.Idle;

                case KDSOrderKitchenIndependentStatus.CookingStarted:
                    return KitchenOrderProcessingStatus.Processing1;

                case KDSOrderKitchenIndependentStatus.CookingCompleted:
                    return KitchenOrderProcessingStatus.Processing4;

                case KDSOrderKitchenIndependentStatus.Packed:
                    return KitchenOrderProcessingStatus.Processed;

                case KDSOrderKitchenIndependentStatus.Served:
                    return KitchenOrderProcessingStatus.Received;

                default:
                    return KitchenOrderProcessingStatus.Idle;
            }
        }

        /// <inheritdoc />
        public KitchenOrderProcessingStatus MapToKitchenOrderProcessingStatus(KDSOrderKitchenStatus status)
        {
            // ReadyToCook, Cancelled and Unknown have no case and become Idle, so a ticket shown
            // as Cancelled reads back as not started.
            switch (status)
            {
                case KDSOrderKitchenStatus.New:
                    return KitchenOrderProcessingStatus.Idle;

                case KDSOrderKitchenStatus.Processing:
                    return KitchenOrderProcessingStatus.Processing1;

                case KDSOrderKitchenStatus.Processed:
                    return KitchenOrderProcessingStatus.Processing4;

                case KDSOrderKitchenStatus.Packed:
                    return KitchenOrderProcessingStatus.Processed;

                case KDSOrderKitchenStatus.Served:
                    return KitchenOrderProcessingStatus.Received;

                default:
                    return KitchenOrderProcessingStatus.Idle;
            }
        }

        /// <inheritdoc />
        public KitchenOrderProcessingStatus ParseProcessingStatus(string value)
        {
            // Null or empty text, as the converter passes for a JSON null, becomes Idle instead of
            // an error.
            if (string.IsNullOrEmpty(value))
                return DefaultProcessingStatus;

            // Member names match here case-insensitively. Numeric text also succeeds, even for a
            // number with no named member, so it never reaches the alias switch.
            if (Enum.TryParse<KitchenOrderProcessingStatus>(value, ignoreCase: true, out var parsed))
                return parsed;

            // Reached only for text that is neither a member name nor a number. Invariant
            // upper-casing makes the aliases case-insensitive.
            switch (value.ToUpperInvariant())
            {
                case "IDLE":
                    return KitchenOrderProcessingStatus.Idle;
                case "PROCESSING1":
                    return KitchenOrderProcessingStatus.Processing1;
                // Both middle cooking steps fold into the first, so "Processing3" parses as
                // Processing1.
                case "PROCESSING2":
                    return KitchenOrderProcessingStatus.Processing1;
                case "PROCESSING3":
                    return KitchenOrderProcessingStatus.Processing1;
                case "PROCESSING4":
                    return KitchenOrderProcessingStatus.Processing4;
                case "PROCESSED":
                    return KitchenOrderProcessingStatus.Processed;
                // V9Preview6 legacy names
                case "NEW":
                    // Legacy names use the same pairing as the independent-status map; for example
                    // "CookingCompleted" upper-cases to COOKINGCOMPLETED and yields Processing4.
                    // The legacy list has no Served entry.
                    return KitchenOrderProcessingStatus.Idle;
                case "COOKINGSTARTED":
                    return KitchenOrderProcessingStatus.Processing1;
                case "COOKINGCOMPLETED":
                    return KitchenOrderProcessingStatus.Processing4;
                case "PACKED":
                    return KitchenOrderProcessingStatus.Processed;
                default:
                    // Throwing here makes an unrecognised value fail deserialization instead of
                    // silently becoming Idle; the message quotes the raw text.
                    throw new Newtonsoft.Json.JsonSerializationException(
                        $"Unknown KitchenOrderProcessingStatus value: '{value}'. " +
                        $"Expected a valid V9Preview7 status name or V9Preview6 legacy name.");
            }
        }
    }
}
