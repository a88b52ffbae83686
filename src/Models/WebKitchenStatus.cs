namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Статусы блюд для системы kitchen
    /// </summary>
    public enum WebKitchenStatus
    {
        /// <summary>
        /// These numbers are used directly as integers by StatusExtentions, so they must not be
        /// reordered or renumbered.
        /// </summary>
        QUEUED = 0,
        READY_FOR_COOKING = 1,
        COOKING_1 = 2,
        COOKING_2 = 3,
        COOKING_3 = 4,
        COOKING_4 = 5,
        COMPLETED = 6,
        SERVED = 7
    }
}
