/*
 * Holds one kitchen indicator entry, identified by a string key and a kitchen, with nullable times
 * where null means no value.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class KitchenIndicatorRowRecord
    {
        public string Key { get; set; }
        public Guid KitchenId { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? DeadlineAt { get; set; }
        public bool DeadlineResolved { get; set; }
        public DateTime? LastSeenUtc { get; set; }
    }
}
