namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Kitchen item-level status for brarovo-staff-api V8 contract.
    /// </summary>
    public enum KDSItemKitchenStatus
    {
        /// <summary>
        /// Values are implicit: Unknown is 0 and each following member adds one, so Cancelled is
        /// 10; inserting a member shifts all later numbers.
        /// </summary>
        Unknown = 0,
        Waiting,
        ReadyToCook,
        Processing1,
        Processing2,
        Processing3,
        Processing4,
        Processed,
        Packed,
        Served,
        Cancelled
    }
}
