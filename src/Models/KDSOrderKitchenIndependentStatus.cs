namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Kitchen independent status for brarovo-staff-api V8 contract.
    /// Independent from delivery status, but linked.
    /// </summary>
    public enum KDSOrderKitchenIndependentStatus
    {
        /// <summary>
        /// Implicit values run from New = 0 to Served = 4; New is the default of an unset field.
        /// </summary>
        New = 0,
        CookingStarted,
        CookingCompleted,
        Packed,
        Served
    }
}
