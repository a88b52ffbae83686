namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Причина пропуска изменения заказа.
    /// </summary>
    internal enum OrderChangeSkipReason
    {
        /// <summary>
        /// Distinguishes a null order, a deleted one and a repeated change so skips can be told
        /// apart.
        /// </summary>
        NullOrder,
        Deleted,
        Duplicate
    }
}
