namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Unified kitchen status for grouped tickets in brarovo-staff-api V8 contract.
    /// </summary>
    public enum KDSOrderKitchenStatus
    {
        /// <summary>
        /// Unknown is 0, so an unset field reads as Unknown, which maps back to Idle.
        /// </summary>
        Unknown = 0,
        New,
        ReadyToCook,
        Processing,
        Processed,
        Packed,
        Served,
        Cancelled
    }
}
