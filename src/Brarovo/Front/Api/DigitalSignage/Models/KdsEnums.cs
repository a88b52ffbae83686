namespace Brarovo.Front.Api.DigitalSignage.Models
{
    /// <summary>
    /// The numbers are one lower than KDSItemKitchenStatus for the matching stages, so the enums
    /// cannot be cast into each other directly.
    /// </summary>
    public enum WebKitchenStatus
    {
        QUEUED = 0,           // Item was sent to kitchen, but cooking has not begun yet
        READY_FOR_COOKING = 1, // Ready to start cooking, but has not started yet
        COOKING_1 = 2,
        COOKING_2 = 3,
        COOKING_3 = 4,
        COOKING_4 = 5,
        COMPLETED = 6,        // Dish has been prepared, but has not been served yet
        SERVED = 7
    }

    /// <summary>
    /// Unlike WebKitchenStatus, this has Unknown at 0 and also Packed and Cancelled.
    /// </summary>
    public enum KDSItemKitchenStatus
    {
        Unknown = 0,
        Waiting = 1,
        ReadyToCook = 2,
        Processing1 = 3,
        Processing2 = 4,
        Processing3 = 5,
        Processing4 = 6,
        Processed = 7,
        Packed = 8,
        Served = 9,
        Cancelled = 10
    }

    /// <summary>
    /// The values are implicit, starting at Unknown = 0, so inserting a member shifts every value
    /// after it.
    /// </summary>
    public enum KDSOrderKitchenStatus
    {
        // Not specified
        Unknown,
        // New
        New,
        // Ready for cooking
        ReadyToCook,
        // Cooking/in progress
        Processing,
        // Cooked
        Processed,
        // Packed
        Packed,
        // Served
        Served,
        // Cancelled
        Cancelled
    }

    /// <summary>
    /// Implicit values start at New = 0. There is no Unknown or Cancelled member here.
    /// </summary>
    public enum KDSOrderKitchenIndependentStatus
    {
        // Waiting
        New,
        // Partially processed
        Processing,
        // Processed
        Processed,
        // Packed
        Packed,
        // Served
        Served,
    }
}
