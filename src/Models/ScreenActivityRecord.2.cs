/*
 * Holds one screen's guid and code, its active flag, the time that flag changed, and a synced
 * marker.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Models
{
    public class ScreenActivityRecord
    {
        public string ScreenGuid { get; set; }
        public string ScreenCode { get; set; }
        public bool Active { get; set; }
        public DateTime ActiveChangedAt { get; set; }
        public bool IsSynced { get; set; }
 
    }
}
