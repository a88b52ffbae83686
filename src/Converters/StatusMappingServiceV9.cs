/*
 * Converts kitchen order processing statuses between the kitchen data model and two KDS-side
 * enums, and parses status strings. Known values map one to one in each direction: Idle to New,
 * then Processing, Processed, Packed and Served. A value with no mapping is logged and falls back
 * to Unknown when going to the KDS, or to Idle when coming back. Parsing tries case-insensitive
 * enum names first, then a table of legacy names, and otherwise throws.
 */
using System;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Converters
{
    /// <summary>
    /// Implementation of IStatusMappingService for the V9 era.
    /// Source of truth for KDS status values: Brarovo.Front.Api.Data.Kitchen.KitchenOrderProcessingStatus.
    /// </summary>
    internal sealed class StatusMappingServiceV9 : IStatusMappingService
    {
        /// <summary>
        /// Idle is what null or empty parse input returns. It also matches the fallback used by
        /// both reverse mappings.
        /// </summary>
        public KitchenOrderProcessingStatus DefaultProcessingStatus => KitchenOrderProcessingStatus.Idle;

        public KDSOrderKitchenStatus MapToKDSOrderKitchenStatus(KitchenOrderProcessingStatus status)
        {
            switch (status)
            {
                case KitchenOrderProcessingStatus.Idle:
                    return KDSOrderKitchenStatus.New;
                case KitchenOrderProcessingStatus.Processing:
                    return KDSOrderKitchenStatus.Processing;
                case KitchenOrderProcessingStatus.Processed:
                    return KDSOrderKitchenStatus.Processed;
                case KitchenOrderProcessingStatus.Packed:
                    return KDSOrderKitchenStatus.Packed;
                case KitchenOrderProcessingStatus.Served:
                    return KDSOrderKitchenStatus.Served;
                default:
                    // The log call is wrapped so a failing logger cannot turn an unmapped status
                    // into an exception, and the caller still receives Unknown.
                    try { PluginContext.Log.Warn($"[StatusMapping] Unexpected KitchenOrderProcessingStatus: {status}"); } catch { }
                    return KDSOrderKitchenStatus.Unknown;
            }
        }

        public bool MatchesOrderProcessingStatus(KitchenOrderProcessingStatus predicateStatus, KitchenOrderProcessingStatus actualStatus)
        {
            // Plain equality with no grouping of statuses, so a Processing predicate matches only
            // Processing and never Processed or Packed.
            return predicateStatus == actualStatus;
        }

        public KitchenOrderProcessingStatus MapToKitchenOrderProcessingStatus(KDSOrderKitchenIndependentStatus status)
        {
            switch (status)
            {
                case KDSOrderKitchenIndependentStatus.New:
                    return KitchenOrderProcessingStatus.Idle;
                // CookingStarted and CookingCompleted carry the kitchen Processing and Processed
                // states under different names.
                case KDSOrderKitchenIndependentStatus.CookingStarted:
                    return KitchenOrderProcessingStatus.Processing;
                case KDSOrderKitchenIndependentStatus.CookingCompleted:
                    return KitchenOrderProcessingStatus.Processed;
                case KDSOrderKitchenIndependentStatus.Packed:
                    return KitchenOrderProcessingStatus.Packed;
                case KDSOrderKitchenIndependentStatus.Served:
                    return KitchenOrderProcessingStatus.Served;
                default:
                    try { PluginContext.Log.Warn($"[StatusMapping] Unexpected KDSOrderKitchenIndependentStatus: {status}"); } catch { }
                    // Any independent status outside the cases above, including an undefined
                    // numeric value, is logged and treated as a new, untouched order.
                    return KitchenOrderProcessingStatus.Idle;
            }
        }

        public KitchenOrderProcessingStatus MapToKitchenOrderProcessingStatus(KDSOrderKitchenStatus status)
        {
            switch (status)
            {
                case KDSOrderKitchenStatus.New:
                    return KitchenOrderProcessingStatus.Idle;
                case KDSOrderKitchenStatus.Processing:
                    return KitchenOrderProcessingStatus.Processing;
                case KDSOrderKitchenStatus.Processed:
                    return KitchenOrderProcessingStatus.Processed;
                case KDSOrderKitchenStatus.Packed:
                    return KitchenOrderProcessingStatus.Packed;
                case KDSOrderKitchenStatus.Served:
                    return KitchenOrderProcessingStatus.Served;
                default:
                    try { PluginContext.Log.Warn($"[StatusMapping] Unexpected KDSOrderKitchenStatus: {status}"); } catch { }
                    // KDSOrderKitchenStatus.Unknown has no case, so the Unknown produced by the
                    // forward mapping's fallback comes back here as Idle.
                    return KitchenOrderProcessingStatus.Idle;
            }
        }

        public KitchenOrderProcessingStatus ParseProcessingStatus(string value)
        {
            // Only null and "" short-circuit here, while a whitespace-only string goes on to
            // parsing and ends in the exception below.
            if (string.IsNullOrEmpty(value))
            {
                return DefaultProcessingStatus;
            }

            // Because ignoreCase is true, "processing" and "PROCESSING" both parse to Processing
            // at this step.
            if (Enum.TryParse<KitchenOrderProcessingStatus>(value, true, out var parsed))
            {
                return parsed;
            }

            // Legacy V9Preview6 names (Idle, Processing1..4, Processed, Served) are mapped
            // onto the current statuses; any other value is rejected.
            switch (value.ToUpperInvariant())
            {
                case "IDLE":          return KitchenOrderProcessingStatus.Idle;
                // Numbered stages collapse into one status and lose the stage number: for example,
                // "processing3" is upper-cased to PROCESSING3 and yields Processing.
                case "PROCESSING1":   return KitchenOrderProcessingStatus.Processing;
                case "PROCESSING2":   return KitchenOrderProcessingStatus.Processing;
                case "PROCESSING3":   return KitchenOrderProcessingStatus.Processing;
                case "PROCESSING4":   return KitchenOrderProcessingStatus.Processing;
                case "PROCESSED":     return KitchenOrderProcessingStatus.Packed;
                case "SERVED":        return KitchenOrderProcessingStatus.Served;
                default:
                    // Any name matched neither by the enum nor by the legacy table throws, with
                    // the raw input quoted in the message.
                    throw new FormatException(
                        $"Unknown KitchenOrderProcessingStatus value: '{value}'. Expected a valid V9 status name or V9Preview6 legacy name.");
            }
        }
    }
}
