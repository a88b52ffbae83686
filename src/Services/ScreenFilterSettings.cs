/*
 * Plain container of filter settings: case-insensitive string sets, integer status sets, queue and
 * status pairs, and two flags, with no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public sealed class ScreenFilterSettings
    {
        public bool HasQueueGuidFilter { get; set; }
        /// <summary>
        /// The OrdinalIgnoreCase comparer treats "Dine In" and "dine in" as one entry, for both
        /// adds and lookups.
        /// </summary>
        public HashSet<string> AllowedOrderTypeNames { get; set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AllowedQueueCodes { get; set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AllowedOrderSources { get; set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<int> AllowedKitchenStatuses { get; set; } =
            new HashSet<int>();
        /// <summary>
        /// Value tuples compare by both fields, so one status under two queue Guids makes two
        /// entries.
        /// </summary>
        public HashSet<(Guid queueGuid, int status)> AllowedKitchenStatusPairs { get; set; } =
            new HashSet<(Guid queueGuid, int status)>();
        public bool ShowEmptyOrders { get; set; }
        public bool BumpUnpaidOrders { get; set; }
    }
}
